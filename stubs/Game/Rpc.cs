// Stand-in for the game's connection-level networking (ISocket, ZRpc, ZRoutedRpc): calls by method-name hash
// with their arguments written into a ZPackage; only what this plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();                 // the next whole package that has arrived, or null
    void Close();
    string GetHostName();            // the identity of the machine at the other end
    int GetSendQueueSize();          // bytes sent and not yet taken by the other end
}

public partial class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc, (T)ReadParameter(typeof(T), p));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc, (T)ReadParameter(typeof(T), p), (U)ReadParameter(typeof(U), p));

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        WriteParameters(pkg, parameters);
        m_socket.Send(pkg);
    }

    // Takes every package that has arrived and calls its registered method; unknown methods are dropped.
    public void Update()
    {
        if (m_socket == null) return;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out var f)) continue;
            try { f(this, pkg); }
            catch (Exception e) { System.Console.Error.WriteLine("[ZRpc] handler failed: " + e); }
        }
    }

    // The arguments are written one after another without tags; the receiver reads them by its handler's types.
    public static void WriteParameters(ZPackage pkg, object[] parameters)
    {
        if (parameters == null) return;
        foreach (object o in parameters)
        {
            switch (o)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case string[] v: pkg.Write(v.Length); foreach (var s in v) pkg.Write(s); break;
                case null: throw new ArgumentNullException(nameof(parameters), "an RPC argument is null");
                default: throw new ArgumentException("RPC argument of unsupported type " + o.GetType());
            }
        }
    }

    public static object ReadParameter(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(string[]))
        {
            var a = new string[pkg.ReadInt()];
            for (int i = 0; i < a.Length; i++) a[i] = pkg.ReadString();
            return a;
        }
        throw new ArgumentException("RPC parameter of unsupported type " + t);
    }
}

// Calls addressed to a machine (by its session id, or everybody) and to one object's ZNetView on it;
// clients send through the server, which passes them on.
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }
    public static readonly long Everybody = 0L;

    readonly bool m_server;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => RPC_RoutedRPC(peer, pkg));
    }

    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        ZRpc.WriteParameters(args, parameters);
        Route(new Routed
        {
            Sender = ZDOMan.GetSessionID(), Target = targetPeerID, TargetZDO = targetZDO,
            Method = methodName.GetStableHashCode(), Args = args.GetArray()
        }, null);
    }

    class Routed
    {
        public long Sender, Target;
        public ZDOID TargetZDO;
        public int Method;
        public byte[] Args;
    }

    void Route(Routed d, ZNetPeer from)
    {
        long me = ZDOMan.GetSessionID();
        if (m_server)
        {
            foreach (var peer in m_peers.ToArray())
                if (peer != from && peer.m_uid != 0 && (d.Target == Everybody || peer.m_uid == d.Target)) Send(peer, d);
        }
        else if (from == null && d.Target != me)
        {
            var server = m_peers.Count > 0 ? m_peers[0] : null;
            if (server != null) Send(server, d);
        }
        if (d.Target == me || d.Target == Everybody) HandleLocal(d);
    }

    static void Send(ZNetPeer peer, Routed d)
    {
        var pkg = new ZPackage();
        pkg.Write(d.Sender); pkg.Write(d.Target); pkg.Write(d.TargetZDO); pkg.Write(d.Method); pkg.Write(d.Args);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    void RPC_RoutedRPC(ZNetPeer from, ZPackage pkg)
    {
        var d = new Routed
        {
            Sender = pkg.ReadLong(), Target = pkg.ReadLong(), TargetZDO = pkg.ReadZDOID(),
            Method = pkg.ReadInt(), Args = pkg.ReadByteArray()
        };
        Route(d, from);
    }

    void HandleLocal(Routed d)
    {
        var args = new ZPackage(d.Args);
        try
        {
            // A call with no target object is dropped here, so only calls aimed at a ZNetView are
            // ever run locally in this stub; the game also runs such calls through handlers
            // registered on ZRoutedRpc itself.
            if (d.TargetZDO.IsNone()) return;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(d.TargetZDO) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null) view.HandleRoutedRPC(d.Sender, d.Method, args);
        }
        catch (Exception e) { System.Console.Error.WriteLine("[ZRoutedRpc] handler failed: " + e); }
    }
}
