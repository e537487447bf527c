// Stand-in for Unity's GameObject and components (GameObject, Component, Behaviour, MonoBehaviour) and the
// script messages Unity sends: only the members this plug-in calls. Messages are found by reflection on the
// script's own (possibly private) parameterless methods: Awake and OnEnable when a script is added to an
// active object or its object first becomes active in the hierarchy, OnEnable/OnDisable as it is enabled,
// disabled, activated or deactivated, OnDestroy when destroyed; Start, FixedUpdate, Update, LateUpdate and OnGUI come from
// the frame loop (Engine.Frame). An exception thrown by a message is logged and kept in Engine.Exceptions,
// and the world goes on, as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        // A Transform type in the list (RectTransform) becomes the object's transform.
        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            Type transformType = typeof(Transform);
            if (components != null)
                foreach (Type c in components) if (c != null && typeof(Transform).IsAssignableFrom(c)) transformType = c;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(m_Transform);
            if (components != null)
                foreach (Type c in components) if (c != null && !typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Unity accepts only layers 0 to 31 and logs an error for others; this stub stores any
        /// int.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != before) Lifecycle.Propagate(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("The GameObject '" + m_Name + "' has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                // Unity replaces the Transform with a RectTransform when one is added; this stub
                // logs an error and returns null instead.
                Debug.LogError("AddComponent: the stand-in cannot change the transform of '" + m_Name + "' to " + componentType.Name);
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject go in Walk(includeInactive))
                foreach (Component c in go.m_Components) if (c is T t && !c.m_Destroyed) found.Add(t);
            return found.ToArray();
        }

        // This object and its descendants, depth first, parents before children; without includeInactive only
        // those active in the hierarchy.
        internal List<GameObject> Walk(bool includeInactive)
        {
            var list = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive);
            return list;
        }

        static void Collect(GameObject go, List<GameObject> list, bool includeInactive)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
                if (includeInactive || child.m_GameObject.m_ActiveSelf) Collect(child.m_GameObject, list, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        // Message bookkeeping (used by MonoBehaviour): Awake sent, OnEnable sent without its OnDisable, Start sent.
        internal bool lifeAwoken, lifeEnabled, lifeStarted;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        internal override string GetName() => (object)m_GameObject != null ? m_GameObject.m_Name : m_Name;
        internal override void SetName(string value) { if ((object)m_GameObject != null) m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool behaviourEnabled = true;

        public bool enabled
        {
            get => behaviourEnabled;
            set
            {
                if (behaviourEnabled == value) return;
                behaviourEnabled = value;
                if (value) Lifecycle.SendEnable(this); else Lifecycle.SendDisable(this);
            }
        }

        public bool isActiveAndEnabled => behaviourEnabled && (object)m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // The script messages of one type: its own or its bases' parameterless methods of those names.
    internal sealed class Messages
    {
        internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(type, out Messages m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), OnGUI = Find(type, "OnGUI"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                };
                s_Cache[type] = m;
                return m;
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    internal static class Lifecycle
    {
        // Every MonoBehaviour that has been sent Awake and is not yet destroyed, in the order they woke.
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        internal static void Send(object target, MethodInfo message)
        {
            if (message == null) return;
            try { message.Invoke(target, null); }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
            catch (Exception e) { Engine.Report(e); }
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed) return;
            if (!mb.lifeAwoken)
            {
                mb.lifeAwoken = true;
                s_Behaviours.Add(mb);
                Send(mb, Messages.For(mb.GetType()).Awake);
            }
            SendEnable(mb);
        }

        internal static void SendEnable(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.lifeAwoken || mb.lifeEnabled || mb.m_Destroyed || mb.m_Destroying) return;
            if (!mb.behaviourEnabled || (object)mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            mb.lifeEnabled = true;
            Send(mb, Messages.For(mb.GetType()).OnEnable);
        }

        internal static void SendDisable(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.lifeEnabled) return;
            mb.lifeEnabled = false;
            Send(mb, Messages.For(mb.GetType()).OnDisable);
        }

        // The object became active (or inactive) in the hierarchy: its scripts and those of its descendants
        // that follow it are woken and enabled (or disabled), parents first.
        internal static void Propagate(GameObject root, bool active)
        {
            foreach (GameObject go in root.Walk(true))
            {
                if (go.m_Destroyed || go.activeInHierarchy != active) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (active) Activate(c);
                    else if (c is Behaviour b) SendDisable(b);
                }
            }
        }

        internal static void CreatedScriptable(ScriptableObject so)
        {
            Messages m = Messages.For(so.GetType());
            Send(so, m.Awake);
            Send(so, m.OnEnable);
        }

        internal static void DestroyNow(Object o)
        {
            if ((object)o == null || o.m_Destroyed || o.m_Destroying) return;
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t when (object)t.m_GameObject != null:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.m_Destroying = true;
                    if (c is Behaviour b) SendDisable(b);
                    if (c is MonoBehaviour mb && mb.lifeAwoken) Send(mb, Messages.For(mb.GetType()).OnDestroy);
                    c.m_GameObject?.m_Components.Remove(c);
                    Kill(c);
                    break;
                case ScriptableObject so:
                    so.m_Destroying = true;
                    Messages m = Messages.For(so.GetType());
                    Send(so, m.OnDisable);
                    Send(so, m.OnDestroy);
                    Kill(so);
                    break;
                default:
                    Kill(o);
                    break;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = root.Walk(true);
            foreach (GameObject go in all) go.m_Destroying = true;
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is Behaviour b) SendDisable(b);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                {
                    c.m_Destroying = true;
                    if (c is MonoBehaviour mb && mb.lifeAwoken && !mb.m_Destroyed) Send(mb, Messages.For(mb.GetType()).OnDestroy);
                }
            root.m_Transform.Detach();
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components) Kill(c);
                Kill(go);
            }
        }

        static void Kill(Object o) => Object.Kill(o);
    }
}
