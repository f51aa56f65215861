// Stand-in for Unity's UI layout (LayoutElement, Vertical/Horizontal/GridLayoutGroup, ContentSizeFitter,
// CanvasScaler, LayoutRebuilder), not Unity itself: once a frame, after LateUpdate and the destroys, every
// active layout component places its active children (parents before children), so rows have real places.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    /// <summary>Implemented by the texts, whose preferred size comes from their content.</summary>
    internal interface ISizedByContent
    {
        Vector2 PreferredFor(float width);
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        protected LayoutGroup() { LayoutRebuilder.Controllers.Add(this); }

        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The active children the layout places.</summary>
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (!(t is RectTransform r) || !t.gameObject.activeInHierarchy) continue;
                var le = t.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                list.Add(r);
            }
            return list;
        }

        protected float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        protected float Start(int axis) => axis == 0 ? padding.left : padding.top;
        protected float Align(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        // Distance from the left (axis 0) or the top (axis 1) edge.
        protected static void Place(RectTransform child, int axis, float pos, float size)
            => child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);

        internal abstract float PreferredSize(int axis);
        internal abstract void Arrange();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract int Main { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float Own(RectTransform c, int axis) => Control(axis) ? LayoutRebuilder.Preferred(c, axis) : c.rect.size[axis];

        internal override float PreferredSize(int axis)
        {
            var kids = Children();
            if (axis != Main) return Pad(axis) + kids.Select(c => Own(c, axis)).DefaultIfEmpty(0f).Max();
            return Pad(axis) + kids.Sum(c => Own(c, axis)) + spacing * Math.Max(0, kids.Count - 1);
        }

        internal override void Arrange()
        {
            var kids = Children();
            var size = rectTransform.rect.size;
            int main = Main, cross = 1 - main;

            // Across first, since a wrapping text's height depends on its width.
            float room = size[cross] - Pad(cross);
            foreach (var c in kids)
            {
                float s = c.rect.size[cross];
                if (Control(cross))
                {
                    var le = c.GetComponent<LayoutElement>();
                    float flex = le != null && le.enabled ? (cross == 0 ? le.flexibleWidth : le.flexibleHeight) : -1f;
                    s = Expand(cross) || flex > 0f ? room : Mathf.Min(LayoutRebuilder.Preferred(c, cross), room);
                }
                Place(c, cross, Start(cross) + (room - s) * Align(cross), s);
            }

            var sizes = kids.Select(c => Own(c, main)).ToArray();
            float along = size[main] - Pad(main);
            float total = sizes.Sum() + spacing * Math.Max(0, kids.Count - 1);
            // Leftover main-axis space is split equally, and only when children are both
            // controlled and force-expanded; Unity also shares it by flexible sizes and keeps
            // minimum sizes, which this ignores along the main axis.
            if (Control(main) && Expand(main) && total < along && kids.Count > 0)
            {
                float extra = (along - total) / kids.Count;
                for (int i = 0; i < sizes.Length; i++) sizes[i] += extra;
                total = along;
            }
            float pos = Start(main) + Math.Max(0f, along - total) * Align(main);
            for (int i = 0; i < kids.Count; i++)
            {
                Place(kids[i], main, pos, sizes[i]);
                pos += sizes[i] + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int Main => 1;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int Main => 0;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns(int n)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (n + constraintCount - 1) / Math.Max(1, constraintCount));
            float w = rectTransform.rect.width - padding.horizontal + spacing.x + 0.001f;
            return Math.Max(1, Mathf.FloorToInt(w / (cellSize.x + spacing.x)));
        }

        internal override float PreferredSize(int axis)
        {
            // With Flexible, the preferred width here uses as many columns as the current width
            // fits, whereas Unity prefers ceil(sqrt(n)) columns, for example 3 columns for 9
            // children.
            int n = Children().Count, cols = Columns(n), rows = (n + cols - 1) / cols;
            int count = axis == 0 ? Math.Min(n, cols) : rows;
            return Pad(axis) + count * cellSize[axis] + Math.Max(0, count - 1) * spacing[axis];
        }

        // Row by row from the upper left.
        internal override void Arrange()
        {
            var kids = Children();
            int cols = Columns(kids.Count);
            for (int i = 0; i < kids.Count; i++)
            {
                // Cells always fill rows from the upper left and childAlignment is not applied,
                // unlike Unity's grid, which aligns the cells and also offers other start corners
                // and start axes.
                Place(kids[i], 0, padding.left + i % cols * (cellSize.x + spacing.x), cellSize.x);
                Place(kids[i], 1, padding.top + i / cols * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public ContentSizeFitter() { LayoutRebuilder.Controllers.Add(this); }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit()
        {
            var rt = (RectTransform)transform;
            for (int axis = 0; axis < 2; axis++)
            {
                var mode = axis == 0 ? horizontalFit : verticalFit;
                if (mode == FitMode.Unconstrained) continue;
                var le = GetComponent<LayoutElement>();
                // MinSize reads only an enabled LayoutElement's minimum here, while Unity takes
                // the minimum that all layout elements on the object report, such as a layout
                // group or a text.
                float min = le != null && le.enabled ? Mathf.Max(0f, axis == 0 ? le.minWidth : le.minHeight) : 0f;
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, mode == FitMode.MinSize ? min : LayoutRebuilder.Preferred(rt, axis));
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float Factor(float own)
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: return scaleFactor;
                // Only matching between width and height exists here; Unity's Expand and Shrink
                // screen match modes have no counterpart.
                case ScaleMode.ScaleWithScreenSize:
                    // Matched between width and height in log space, as Unity's does.
                    double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
                    return (float)Math.Pow(2, w + (h - w) * Mathf.Clamp01(matchWidthOrHeight));
                // ConstantPhysicalSize is not computed; the canvas's own factor is returned,
                // whereas Unity derives the factor from the screen DPI.
                default: return own;
            }
        }
    }

    public static class LayoutRebuilder
    {
        internal static readonly List<UIBehaviour> Controllers = new List<UIBehaviour>();

        /// <summary>The preferred size a layout gives a child: its LayoutElement's, else its own layout group's or text's.</summary>
        internal static float Preferred(RectTransform rt, int axis)
        {
            float pref = -1f, min = 0f;
            var le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
            {
                pref = axis == 0 ? le.preferredWidth : le.preferredHeight;
                min = Mathf.Max(0f, axis == 0 ? le.minWidth : le.minHeight);
            }
            if (pref < 0f)
            {
                var g = rt.GetComponent<LayoutGroup>();
                if (g != null && g.enabled) pref = g.PreferredSize(axis);
                else
                {
                    var t = rt.GetComponent<ISizedByContent>();
                    if (t != null && (!(t is Behaviour b) || b.enabled)) pref = t.PreferredFor(rt.rect.width)[axis];
                }
            }
            return Mathf.Max(pref, min);
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (; t.parent != null; t = t.parent) d++;
            return d;
        }

        internal static void RunAll()
        {
            // Every active controller runs on every frame here, not only those marked for rebuild
            // as in Unity.
            Controllers.RemoveAll(c => c.destroyed);
            // Parents before children; on one object its fitter before its group.
            foreach (var c in Controllers.Where(c => c.isActiveAndEnabled).OrderBy(c => Depth(c.transform)).ThenBy(c => c is LayoutGroup ? 1 : 0).ToList())
            {
                try
                {
                    if (c is ContentSizeFitter f) f.Fit();
                    else ((LayoutGroup)c).Arrange();
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
