// Stand-in for Unity's Transform and RectTransform: a real hierarchy (parent, children, local and world
// position, rotation and scale), only the members this plug-in calls. A RectTransform's rect follows Unity's
// anchor/offset rules against its parent RectTransform (or the screen at the top).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            if ((object)parent != null && (parent.m_Destroyed || parent.IsChildOf(this)))
            {
                Debug.LogError("SetParent: '" + name + "' cannot be put under '" + parent.name + "'");
                return;
            }
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            bool before = m_GameObject.activeInHierarchy;
            Attach(parent);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                m_LocalScale = Divide(scale, (object)parent != null ? parent.lossyScale : Vector3.one);
            }
            if (m_GameObject.activeInHierarchy != before) Lifecycle.Propagate(m_GameObject, !before);
        }

        // Re-links the hierarchy only: no pose change, no messages.
        internal void Attach(Transform parent)
        {
            Detach();
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        internal void Detach()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

        // The last child is drawn over its siblings.
        public void SetAsLastSibling()
        {
            // For a transform with no parent this stub does nothing, while Unity also moves a root
            // object to the end of its scene's root order.
            if ((object)m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        /// <summary>
        /// The enumerator walks a copy of the child list taken when it starts, so reparenting
        /// during a foreach does not change what it visits; Unity's enumerator reads the live
        /// children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // A child by name, or a path "a/b" of children; inactive children count.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.name == part) { next = child; break; }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        // The product of the scales up the hierarchy (Unity's lossyScale, exact without skew).
        public Vector3 lossyScale => (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return (object)m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // The lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 now = offsetMin;
                float dx = value.x - now.x, dy = value.y - now.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        // The upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 now = offsetMax;
                float dx = value.x - now.x, dy = value.y - now.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        // The rectangle in its own space, pivot at the origin.
        public Rect rect
        {
            get
            {
                float pw = Screen.width, ph = Screen.height;
                if (m_Parent is RectTransform p) { Rect pr = p.rect; pw = pr.width; ph = pr.height; }
                float w = pw * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ph * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }
}
