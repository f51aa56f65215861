// Stand-in for Unity's Transform, RectTransform, Canvas and CanvasGroup, not Unity itself: a hierarchy with
// positions and scale (rotation is kept as a value and not applied), and UI rectangles computed from the
// parent's rect, anchors, offsets, size and pivot. A root canvas spans the screen (Screen.width x height).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 pos;
        internal Vector3 scale = Vector3.one;
        internal Quaternion rot = Quaternion.identity;

        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A transform without a parent always gives 0 here, unlike Unity, where a root object's
        /// index is its place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Reordering a transform without a parent does nothing here, unlike Unity, which moves
            // the object among the scene's root objects.
            if (parentT == null) return;
            var list = parentT.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 world = position, lossy = lossyScale;
            Engine.ChangeActive(go, () => Link(p, -1));
            if (worldPositionStays) Place(world, lossy);
        }

        /// <summary>Puts this transform at a world position and scale under its present parent.</summary>
        internal void Place(Vector3 world, Vector3 lossy)
        {
            var ps = parentT != null ? parentT.lossyScale : Vector3.one;
            localScale = new Vector3(Div(lossy.x, ps.x), Div(lossy.y, ps.y), Div(lossy.z, ps.z));
            position = world;
        }

        internal void Link(Transform p, int index)
        {
            parentT?.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Insert(index < 0 ? p.children.Count : index, this);
        }

        public void DetachChildren()
        {
            foreach (var ch in children.ToArray()) ch.SetParent(null, true);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        /// <summary>The child at a path of names ("Info/Value"), among direct children first.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var ch in t.children) if (ch.name == part) { hit = ch; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public virtual Vector3 localPosition { get => pos; set => pos = value; }
        public virtual Vector3 localScale { get => scale; set => scale = value; }
        public Quaternion localRotation { get => rot; set => rot = value; }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + Vector3.Scale(localScale, p);
            return parentT == null ? q : parentT.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = (parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition;
            var s = localScale;
            return new Vector3(Div(q.x, s.x), Div(q.y, s.y), Div(q.z, s.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>
        /// The loop runs over a copy of the child list, so children moved away during the loop are
        /// still visited, unlike Unity, whose enumerator reads the live list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>Puts `t` in this transform's place (the GameObject turns into a UI object).</summary>
        internal void Become(Transform t)
        {
            t.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
            t.children = children;
            foreach (var ch in children) ch.parentT = t;
            children = new List<Transform>();
            parentT = null;
            t.scale = scale;
            t.rot = rot;
            Engine.Attach(go, t);
            t.localPosition = pos;
            Engine.Gone(this);
        }

        internal virtual void CopyPlacement(Transform from)
        {
            pos = from.pos; scale = from.scale; rot = from.rot;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f);
        Vector2 anchored, size = new Vector2(100f, 100f), piv = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => piv; set => piv = value; }

        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, piv);
            set
            {
                var d = value - offsetMin;
                size -= d;
                anchored += Vector2.Scale(d, Vector2.one - piv);
            }
        }

        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - piv);
            set
            {
                var d = value - offsetMax;
                size += d;
                anchored += Vector2.Scale(d, piv);
            }
        }

        /// <summary>A screen-space root canvas: it spans the screen and is scaled by its scale factor.</summary>
        internal bool ScreenRoot(out float factor)
        {
            factor = 1f;
            var c = go != null ? go.GetComponent<Canvas>() : null;
            if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) return false;
            factor = c.scaleFactor;
            return true;
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 s;
                if (ScreenRoot(out var f)) s = new Vector2(Screen.width, Screen.height) / f;
                else s = Vector2.Scale(ParentRect.size, aMax - aMin) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }

        // Where the anchors put the pivot in the parent's space, before anchoredPosition.
        Vector2 AnchorRef
        {
            get
            {
                var pr = ParentRect;
                var at = new Vector2(aMin.x + (aMax.x - aMin.x) * piv.x, aMin.y + (aMax.y - aMin.y) * piv.y);
                return pr.min + Vector2.Scale(pr.size, at);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenRoot(out _)) return new Vector3(Screen.width / 2f, Screen.height / 2f, pos.z);
                var p = AnchorRef + anchored;
                return new Vector3(p.x, p.y, pos.z);
            }
            set
            {
                pos.z = value.z;
                anchored = (Vector2)value - AnchorRef;
            }
        }

        public override Vector3 localScale
        {
            get => ScreenRoot(out var f) ? new Vector3(f, f, f) : scale;
            set => scale = value;
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float s)
        {
            int i = (int)axis;
            var d = size;
            d[i] = s - ParentRect.size[i] * (aMax[i] - aMin[i]);
            size = d;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float s)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            var mn = aMin; mn[axis] = a; aMin = mn;
            var mx = aMax; mx[axis] = a; aMax = mx;
            var sd = size; sd[axis] = s; size = sd;
            var ap = anchored;
            ap[axis] = end ? -inset - s * (1f - piv[axis]) : inset + s * piv[axis];
            anchored = ap;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        internal override void CopyPlacement(Transform from)
        {
            base.CopyPlacement(from);
            if (from is RectTransform r)
            {
                aMin = r.aMin; aMax = r.aMax; anchored = r.anchored; size = r.size; piv = r.piv;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float factor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        /// <summary>No Canvas above it.</summary>
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parentT; t != null; t = t.parentT)
                    if (t.go.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parentT; t != null; t = t.parentT)
                {
                    var c = t.go.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        /// <summary>A root canvas with a CanvasScaler takes its factor from it; a nested one uses its root's.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var s = GetComponent<UI.CanvasScaler>();
                return s != null && s.enabled && renderMode != RenderMode.WorldSpace ? s.Factor(factor) : factor;
            }
            set => factor = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
