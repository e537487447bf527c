// Stand-in for the game's socket between two machines (an ISocket over the network transport): a TCP connection
// on 127.0.0.1 carrying whole packages, each with its length in front. Nothing blocks the frame: Recv takes
// what has arrived, Send queues and writes what the connection takes, and GetSendQueueSize is the bytes still
// waiting to go. The client's first package is its introduction to the transport, its id; the server's socket
// reports that id as the host name (what adminlist.txt lists). Not a game type by name: the host's handle.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class TcpSocket : ISocket
{
    readonly Socket m_socket;
    string m_hostName;
    bool m_introduced;                                      // the server's end: the client's id has come
    bool m_closed, m_ended;                                 // closed here; the other end has closed
    readonly Queue<ZPackage> m_inbox = new Queue<ZPackage>();
    byte[] m_in = new byte[64 * 1024];
    int m_inCount;
    readonly byte[] m_chunk = new byte[64 * 1024];
    readonly Queue<byte[]> m_outbox = new Queue<byte[]>();
    int m_outOffset;                                        // bytes of the first queued package already written
    int m_queued;                                           // bytes queued and not yet written

    TcpSocket(Socket socket, string hostName, bool introduced)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_socket.Blocking = false;
        m_hostName = hostName;
        m_introduced = introduced;
    }

    // The client's end: connects to host:port and introduces itself as `id`. Throws when nobody listens there.
    public static TcpSocket Connect(string host, int port, string id)
    {
        var client = new TcpClient();
        if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(10)))
        {
            client.Dispose();
            throw new SocketException((int)SocketError.TimedOut);
        }
        var socket = new TcpSocket(client.Client, host + ":" + port, true);
        var hello = new ZPackage();
        hello.Write(id ?? "");
        socket.Send(hello);
        return socket;
    }

    // The server's end of a connection its listener took: its host name is the id the client sends first.
    public static TcpSocket Accepted(Socket socket) => new TcpSocket(socket, "", false);

    public bool IsConnected()
    {
        if (m_closed) return false;
        Poll();
        return !m_ended || m_inbox.Count > 0;
    }

    public string GetHostName() => m_hostName;

    public int GetSendQueueSize()
    {
        Flush();
        return m_queued;
    }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        byte[] framed = new byte[4 + data.Length];
        BitConverter.GetBytes(data.Length).CopyTo(framed, 0);
        data.CopyTo(framed, 4);
        m_outbox.Enqueue(framed);
        m_queued += framed.Length;
        Flush();
    }

    public ZPackage Recv()
    {
        if (m_closed) return null;
        Poll();
        return m_inbox.Count > 0 ? m_inbox.Dequeue() : null;
    }

    // What is queued still goes (within a few seconds), then the connection ends; the other end sees it close
    // after everything sent before.
    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        Socket socket = m_socket;
        byte[][] left = m_outbox.ToArray();
        int offset = m_outOffset;
        m_outbox.Clear();
        m_queued = 0;
        new Thread(() =>
        {
            try
            {
                socket.Blocking = true;
                socket.SendTimeout = 5000;
                for (int i = 0; i < left.Length; i++)
                    socket.Send(left[i], i == 0 ? offset : 0, left[i].Length - (i == 0 ? offset : 0), SocketFlags.None);
                socket.Shutdown(SocketShutdown.Send);
                // Whatever the other end still sends is read and dropped until it closes too, so that this end
                // does not reset the connection before the other has read it all.
                socket.ReceiveTimeout = 5000;
                var sink = new byte[16 * 1024];
                while (socket.Receive(sink) > 0) { }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally { socket.Close(); }
        }) { IsBackground = true, Name = "socket close" }.Start();
    }

    // Writes as much of the queue as the connection takes now.
    void Flush()
    {
        while (!m_closed && m_outbox.Count > 0)
        {
            byte[] first = m_outbox.Peek();
            int sent;
            try { sent = m_socket.Send(first, m_outOffset, first.Length - m_outOffset, SocketFlags.None); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { return; }
            catch (SocketException) { m_ended = true; m_outbox.Clear(); m_queued = 0; return; }
            m_outOffset += sent;
            m_queued -= sent;
            if (m_outOffset < first.Length) return;
            m_outbox.Dequeue();
            m_outOffset = 0;
        }
    }

    // Reads whatever has arrived and cuts it into packages.
    void Poll()
    {
        Flush();
        while (!m_ended)
        {
            int n;
            try { n = m_socket.Receive(m_chunk); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { break; }
            catch (SocketException) { m_ended = true; break; }
            if (n == 0) { m_ended = true; break; }
            if (m_inCount + n > m_in.Length) Array.Resize(ref m_in, Math.Max(m_in.Length * 2, m_inCount + n));
            Buffer.BlockCopy(m_chunk, 0, m_in, m_inCount, n);
            m_inCount += n;
        }
        int at = 0;
        while (m_inCount - at >= 4)
        {
            int length = BitConverter.ToInt32(m_in, at);
            if (length < 0) { m_ended = true; break; }
            if (m_inCount - at - 4 < length) break;
            var data = new byte[length];
            Buffer.BlockCopy(m_in, at + 4, data, 0, length);
            at += 4 + length;
            var pkg = new ZPackage(data);
            if (m_introduced) m_inbox.Enqueue(pkg);
            else
            {
                m_hostName = pkg.ReadString();
                m_introduced = true;
            }
        }
        if (at > 0)
        {
            Buffer.BlockCopy(m_in, at, m_in, 0, m_inCount - at);
            m_inCount -= at;
        }
    }
}

// The server's listening socket on 127.0.0.1: connections are taken in the frame, without waiting.
public class TcpSocketListener
{
    readonly TcpListener m_listener;

    // Throws when the port is taken.
    public TcpSocketListener(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    // The next connection that has come in, or null.
    public TcpSocket Accept() => m_listener.Pending() ? TcpSocket.Accepted(m_listener.AcceptSocket()) : null;

    public void Stop() => m_listener.Stop();
}
