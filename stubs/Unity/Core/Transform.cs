// Stand-in for Unity (Transform, RectTransform, RectTransformUtility): not Unity's code; only what ALLATRO's scripts call.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal virtual Vector3 GetLocal() => _localPosition;
        internal virtual void SetLocal(Vector3 v) => _localPosition = v;
        internal virtual Vector3 ParentOrigin => Vector3.zero;
        internal virtual bool Detached => _parent == null;

        public Vector3 localPosition { get => GetLocal(); set => SetLocal(value); }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => Detached ? localPosition + ParentOrigin : _parent.TransformPoint(localPosition);
            set => localPosition = Detached ? value - ParentOrigin : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => Detached ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = Detached ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => Detached ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Vector3 p = position, s = lossyScale; Quaternion r = rotation;
                Vector3 x = r * new Vector3(s.x, 0, 0), y = r * new Vector3(0, s.y, 0), z = r * new Vector3(0, 0, s.z);
                return new Matrix4x4 { m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z, m03 = p.x, m13 = p.y, m23 = p.z, m33 = 1f };
            }
        }

        /// <summary>
        /// Scales by lossyScale and then rotates by the world rotation, so it matches Unity's
        /// matrix-based result only when no rotated ancestor has non-uniform scale; Unity keeps the
        /// shear that such a hierarchy produces.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) => Div(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => Div(Quaternion.Inverse(rotation) * v, lossyScale);
        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; _localRotation = localRotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = this.localPosition; localRotation = _localRotation; }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) _localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// A root transform is left where it is in this stub, while Unity reorders root objects
        /// within their scene.
        /// </summary>
        public void SetSiblingIndex(int index) { if (_parent == null) return; var l = _parent._children; l.Remove(this); l.Insert(System.Math.Clamp(index, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t._parent) if (t == parent) return true; return false; }
        /// <summary>
        /// Iterates over a copy of the child list, so a foreach still visits every child present at
        /// its start even if children are reparented meanwhile; Unity's enumerator reads the live
        /// list by index and can skip children then.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.gameObject.name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            if (_parent != null) _parent._children.Remove(this); else StandIn.Host.RemoveRoot(gameObject);
            _parent = p;
            if (p != null) p._children.Add(this); else StandIn.Host.AddRoot(gameObject);
            if (p != null && p.gameObject._keep) StandIn.Host.MarkKeep(gameObject, true);
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = Div(scale, ps);
            }
            StandIn.Host.ActiveChanged(gameObject, was);
        }

        internal virtual void CopyFrom(Transform t) { _localPosition = t._localPosition; _localRotation = t._localRotation; _localScale = t._localScale; }
        internal void TakeOver(Transform old)
        {
            CopyFrom(old);
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var c in old._children) { c._parent = this; _children.Add(c); }
            old._children.Clear();
            old._destroyed = true;
        }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        bool IsRoot => !(_parent is RectTransform);
        internal override bool Detached => IsRoot;
        Vector2 ParentSize => _parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        // The anchors' reference point in the parent's space (a root stands for a screen-space canvas: its centre is the screen's centre).
        Vector2 AnchorRef
        {
            get
            {
                if (IsRoot) return Vector2.zero;
                var pr = ((RectTransform)_parent).rect;
                var a = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return pr.position + Vector2.Scale(pr.size, a);
            }
        }
        internal override Vector3 ParentOrigin => new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        internal override Vector3 GetLocal() { var v = AnchorRef + anchoredPosition; return new Vector3(v.x, v.y, _localPosition.z); }
        internal override void SetLocal(Vector3 v) { anchoredPosition = (Vector2)v - AnchorRef; _localPosition.z = v.z; }

        public Rect rect
        {
            get
            {
                // A RectTransform whose parent is not a RectTransform always spans the whole
                // screen here, ignoring its own sizeDelta and anchors; in Unity only a
                // screen-space canvas drives its root rect to the screen size.
                var size = IsRoot ? ParentSize : Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; }
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            // The cam argument is ignored, and the screen point is taken as a world position, as
            // for an overlay canvas; Unity, given a camera, casts a ray from it onto the rect's
            // plane.
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return rect.rect.Contains(new Vector2(p.x, p.y));
        }
    }
}
