// Stand-in for Unity's Transform, RectTransform and RectTransformUtility (not the real engine): real hierarchy and TRS maths, anchors/pivot/offsets giving rect from the parent's rect.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal virtual Vector3 LocalPos { get => m_localPosition; set => m_localPosition = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(LocalPos) : LocalPos;
            set => LocalPos = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;
        internal void SetWorldScale(Vector3 s)
        {
            Vector3 p = m_parent != null ? m_parent.lossyScale : Vector3.one;
            m_localScale = new Vector3(p.x != 0 ? s.x / p.x : s.x, p.y != 0 ? s.y / p.y : s.y, p.z != 0 ? s.z / p.z : s.z);
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(LocalPos, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        // ---- hierarchy ----
        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_children) if (c.m_gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// <summary>
        /// This is the only public way to reparent in this stub. The parent property has no setter
        /// and there is no one-argument SetParent, though Unity has both.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            SetParentNoActivation(p, worldPositionStays);
            m_gameObject.RefreshActivation();
        }
        internal void SetParentNoActivation(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or its children."); return; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            DetachFromParent();
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; SetWorldScale(ws); }
        }
        internal void DetachFromParent()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }
        internal void ReplaceWith(Transform r)
        {
            r.m_localPosition = m_localPosition; r.m_localRotation = m_localRotation; r.m_localScale = m_localScale;
            r.m_gameObject = m_gameObject; r.m_awoken = m_awoken;
            r.m_parent = m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = r;
            foreach (Transform c in m_children) { c.m_parent = r; r.m_children.Add(c); }
            m_children.Clear(); m_parent = null;
            List<Component> list = m_gameObject.m_components;
            list[list.IndexOf(this)] = r;
            m_gameObject.m_transform = r;
            MarkDestroyed();
        }
        internal virtual void CopyFrom(Transform src)
        {
            m_localPosition = src.m_localPosition; m_localRotation = src.m_localRotation; m_localScale = src.m_localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100, 100);
        float m_z;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += Vector2.Scale(d, m_pivot);
            }
        }

        Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return pr.position + Vector2.Scale(pr.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        internal override Vector3 LocalPos
        {
            get { Vector2 p = AnchorReference + m_anchoredPosition; return new Vector3(p.x, p.y, m_z); }
            set { m_anchoredPosition = (Vector2)value - AnchorReference; m_z = value.z; }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            // An array shorter than four throws here when it is indexed, whereas Unity logs an
            // error and returns without filling it.
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }
        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (src is RectTransform r)
            {
                m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot;
                m_anchoredPosition = r.m_anchoredPosition; m_sizeDelta = r.m_sizeDelta; m_z = r.m_z;
            }
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay: world units are screen pixels, so the ray goes straight along +z.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The cam argument is never read. Unity casts the ray through a given camera, but this
            // stub always treats the point as overlay screen space.
            localPoint = Vector2.zero;
            Vector3 n = rect.rotation * Vector3.forward, origin = new Vector3(screenPoint.x, screenPoint.y, 0), dir = Vector3.forward;
            float denom = Vector3.Dot(dir, n);
            if (Math.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - origin, n) / denom;
            localPoint = rect.InverseTransformPoint(origin + dir * t);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 p) && rect.rect.Contains(p);
    }
}
