// Stand-in for Unity's object base (UnityEngine.Object, HideFlags, ScriptableObject, Resources): only the
// members this plug-in calls. Every Object made is kept in a registry of live objects until it is destroyed;
// a destroyed object compares equal to null, as in Unity. Destroy happens at the end of the frame (see
// Engine.Frame), DestroyImmediate at once. Instantiate copies a GameObject's whole hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly object s_Lock = new object();
        // Live objects by instance id; ids only grow, so the order is the order of creation.
        internal static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();
        static int s_NextId;

        int m_InstanceID;
        internal string m_Name = "";
        internal bool m_Destroyed, m_Destroying;

        public HideFlags hideFlags { get; set; }

        public Object() { RegisterLive(this); }

        static void RegisterLive(Object o)
        {
            lock (s_Lock) { o.m_InstanceID = ++s_NextId; s_Live[o.m_InstanceID] = o; }
        }

        // Marks the object dead and drops it from the registry (no messages).
        internal static void Kill(Object o)
        {
            o.m_Destroyed = true;
            lock (s_Lock) s_Live.Remove(o.m_InstanceID);
        }

        internal static List<Object> LiveSnapshot()
        {
            lock (s_Lock) return new List<Object>(s_Live.Values);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, other as Object);
        }

        static bool Same(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.m_Destroyed;
            if (aNull) return b.m_Destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);

        // ---------- destroy ----------

        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        internal static readonly List<KeyValuePair<Object, float>> s_DelayedDestroy = new List<KeyValuePair<Object, float>>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (t > 0f) s_DelayedDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
            else if (!s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);

        // There are no scene loads in the stand-in world, so every object already survives them.
        public static void DontDestroyOnLoad(Object target) { }

        // ---------- instantiate ----------

        public static T Instantiate<T>(T original) where T : Object
            => (T)Clone(original, null, 0, default(Vector3), default(Quaternion));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, 1, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Clone(original, parent, 2, default(Vector3), default(Quaternion));

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays ? 3 : 2, default(Vector3), default(Quaternion));

        // place: 0 = at the root keeping the original's world pose; 1 = at the root at (position, rotation);
        // 2 = under parent keeping the original's local pose; 3 = under parent keeping its world pose.
        static Object Clone(Object original, Transform parent, int place, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, typeof(Component));
            root.m_Name = source.m_Name + "(Clone)";

            Transform from = source.transform, to = root.transform;
            switch (place)
            {
                case 0:
                    to.m_LocalPosition = from.position; to.m_LocalRotation = from.rotation; to.m_LocalScale = from.lossyScale;
                    break;
                case 1:
                    to.m_LocalPosition = position; to.m_LocalRotation = rotation;
                    break;
                case 2:
                    if ((object)parent != null) to.Attach(parent);
                    break;
                case 3:
                    if ((object)parent != null) to.Attach(parent);
                    to.position = from.position; to.rotation = from.rotation; to.localScale = Transform.Divide(from.lossyScale, (object)parent != null ? parent.lossyScale : Vector3.one);
                    break;
            }
            if (root.activeInHierarchy) Lifecycle.Propagate(root, true);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform st = source.transform;
            var go = new GameObject(source.m_Name, st.GetType());
            go.layer = source.layer;
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.hideFlags = source.hideFlags;
            Transform t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            t.hideFlags = st.hideFlags;
            map[source] = go;
            map[st] = t;
            foreach (Component c in source.m_Components.ToArray())
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.hideFlags = c.hideFlags;
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_Children.ToArray())
                CloneTree(child.gameObject, map).transform.Attach(t);
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Object copy;
            if (original is ScriptableObject && original.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), typeof(ScriptableObject));
                copy.hideFlags = original.hideFlags;
            }
            else
            {
                // Fields are copied shallowly here, so anything held by reference, such as a
                // Material's property tables, stays shared between the original and the copy;
                // Unity's Instantiate gives the copy its own.
                copy = (Object)original.MemberwiseClone();
                copy.m_Destroyed = copy.m_Destroying = false;
                RegisterLive(copy);
            }
            copy.m_Name = original.m_Name + "(Clone)";
            if (copy is ScriptableObject so) Lifecycle.CreatedScriptable(so);
            return copy;
        }

        // Copies the fields declared below `stop` the way Unity's serialiser carries them over: values and
        // strings as they are, references to Objects inside the copied hierarchy to their copies (others kept),
        // arrays and List<T> as new collections, [Serializable] classes of one's own as copies. Anything else
        // (dictionaries, delegates, plain references) keeps the value the new instance was constructed with.
        // Transform's own state is copied by CloneTree.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type stop)
        {
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Transform)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields without [SerializeField], and readonly fields, are copied
                    // too, unlike Unity, whose copy leaves them at the values the new instance was
                    // constructed with.
                    if (f.IsNotSerialized) continue;
                    if (TryCopy(f.GetValue(from), map, 0, out object value)) f.SetValue(to, value);
                }
            }
        }

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (value == null || value is string) return true;
            if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) result = mapped; return true; }
            Type type = value.GetType();
            if (type.IsValueType) return true;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(TryCopy(array.GetValue(i), map, depth + 1, out object e) ? e : array.GetValue(i), i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                    list.Add(TryCopy(item, map, depth + 1, out object e) ? e : item);
                result = list;
                return true;
            }
            string ns = type.Namespace ?? "";
            if (depth < 8 && type.IsSerializable && !(value is Delegate) && !ns.StartsWith("System") && !ns.StartsWith("Microsoft"))
            {
                object copy = s_MemberwiseClone.Invoke(value, null);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && TryCopy(f.GetValue(value), map, depth + 1, out object e)) f.SetValue(copy, e);
                result = copy;
                return true;
            }
            return false;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.CreatedScriptable(so);
            return so;
        }
    }

    public static class Resources
    {
        // Every live object of the type that the stand-in world holds, active or not, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.LiveSnapshot()) if (o is T t && !o.m_Destroyed) found.Add(t);
            return found.ToArray();
        }
    }
}
