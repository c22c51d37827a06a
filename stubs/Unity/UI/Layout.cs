// Stand-in for Unity (uGUI layout: layout groups, elements, fitters, LayoutRebuilder, LayoutUtility): not Unity's code; only what ALLATRO's scripts call.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    /// <summary>Helpers on one axis (0 = x, 1 = y) of a Vector2.</summary>
    static class Axis
    {
        public static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        public static Vector2 Set(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        readonly float[] _min = new float[2], _preferred = new float[2], _flexible = new float[2];

        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren { get; } = new List<RectTransform>();

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform child in rectTransform)
            {
                if (!(child is RectTransform rt) || !child.gameObject.activeInHierarchy) continue;
                bool ignored = false;
                foreach (var i in child.GetComponents<ILayoutIgnorer>())
                    if (!(i is Behaviour b) || b.isActiveAndEnabled) ignored |= i.ignoreLayout;
                if (!ignored) rectChildren.Add(rt);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => _min[0];
        public virtual float preferredWidth => _preferred[0];
        public virtual float flexibleWidth => _flexible[0];
        public virtual float minHeight => _min[1];
        public virtual float preferredHeight => _preferred[1];
        public virtual float flexibleHeight => _flexible[1];
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => _min[axis];
        protected float GetTotalPreferredSize(int axis) => _preferred[axis];
        protected float GetTotalFlexibleSize(int axis) => _flexible[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            _min[axis] = totalMin;
            _preferred[axis] = totalPreferred;
            _flexible[axis] = totalFlexible;
        }

        /// <summary>Anchors the child to the parent's left (x) or top (y) edge, inset by pos, sized size.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            float edge = axis == 0 ? 0f : 1f;
            rect.anchorMin = Axis.Set(rect.anchorMin, axis, edge);
            rect.anchorMax = Axis.Set(rect.anchorMax, axis, edge);
            rect.sizeDelta = Axis.Set(rect.sizeDelta, axis, size);
            float p = axis == 0 ? pos + size * rect.pivot.x : -pos - size * (1f - rect.pivot.y);
            rect.anchoredPosition = Axis.Set(rect.anchoredPosition, axis, p);
        }

        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float available = Axis.Get(rectTransform.rect.size, axis);
            return (axis == 0 ? padding.left : padding.top) + (available - required) * GetAlignmentOnAxis(axis);
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            if (control)
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else { min = preferred = Axis.Get(child.sizeDelta, axis); flexible = 0f; }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flexible = Mathf.Max(flexible, 1f);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool across = isVertical ^ (axis == 1);
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (across)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && rectChildren.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = Axis.Get(rectTransform.rect.size, axis);
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float align = GetAlignmentOnAxis(axis);
            if (isVertical ^ (axis == 1))
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in rectChildren)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else { float own = Axis.Get(child.sizeDelta, axis); SetChildAlongAxis(child, axis, start + (required - own) * align, own); }
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float perFlexible = 0f, surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else perFlexible = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = GetTotalMinSize(axis) != GetTotalPreferredSize(axis)
                ? Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis))) : 0f;
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * perFlexible;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else { float own = Axis.Get(child.sizeDelta, axis); SetChildAlongAxis(child, axis, pos + (childSize - own) * align, own); }
                pos += childSize + spacing;
            }
        }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    /// <summary>Cells of one size, filled row by row from the upper left.</summary>
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns()
        {
            int n = rectChildren.Count, count = Mathf.Max(1, constraintCount);
            if (constraint == Constraint.FixedColumnCount) return count;
            if (constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(n / (float)count));
            float width = rectTransform.rect.size.x - padding.horizontal;
            return Mathf.Max(1, Mathf.FloorToInt((width + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int n = rectChildren.Count, count = Mathf.Max(1, constraintCount);
            int min = constraint == Constraint.FixedColumnCount ? count : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(n / (float)count) : 1;
            int preferred = constraint == Constraint.Flexible ? Mathf.CeilToInt(Mathf.Sqrt(n)) : min;
            SetLayoutInputForAxis(padding.horizontal + (cellSize.x + spacing.x) * min - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferred - spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)Columns());
            float h = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
            SetLayoutInputForAxis(h, h, -1f, 1);
        }

        public override void SetLayoutHorizontal() => Place(0);
        public override void SetLayoutVertical() => Place(1);

        /// <summary>
        /// Unity offsets the whole block of cells by childAlignment (through GetStartOffset) and
        /// honours the start corner and axis. This stub always starts at the padded upper-left
        /// corner and ignores childAlignment.
        /// </summary>
        void Place(int axis)
        {
            int columns = Columns();
            for (int i = 0; i < rectChildren.Count; i++)
            {
                int cell = axis == 0 ? i % columns : i / columns;
                float pos = (axis == 0 ? padding.left : padding.top) + cell * (Axis.Get(cellSize, axis) + Axis.Get(spacing, axis));
                SetChildAlongAxis(rectChildren[i], axis, pos, Axis.Get(cellSize, axis));
            }
        }
    }

    /// <summary>Sizes set by hand; a negative value is unset.</summary>
    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    /// <summary>Keeps its mode and ratio (nothing is drawn, so no rect follows it).</summary>
    public partial class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static partial class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => Value(rect, e => e.minWidth);
        public static float GetMinHeight(RectTransform rect) => Value(rect, e => e.minHeight);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), Value(rect, e => e.preferredWidth));
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), Value(rect, e => e.preferredHeight));
        public static float GetFlexibleWidth(RectTransform rect) => Value(rect, e => e.flexibleWidth);
        public static float GetFlexibleHeight(RectTransform rect) => Value(rect, e => e.flexibleHeight);

        /// <summary>The set value (not negative) of the enabled layout elements with the highest priority; the largest on a tie.</summary>
        static float Value(RectTransform rect, System.Func<ILayoutElement, float> read)
        {
            if (rect == null) return 0f;
            float value = 0f;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                float v = read(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; value = v; }
                else if (e.layoutPriority == priority) value = Mathf.Max(value, v);
            }
            return value;
        }
    }

    /// <summary>Runs the layout of a subtree: sizes bottom-up, then controllers top-down, x before y.</summary>
    public static partial class LayoutRebuilder
    {
        static readonly List<RectTransform> _pending = new List<RectTransform>();

        /// <summary>
        /// Unity walks up from the rect to the topmost parent layout group and queues that group.
        /// This stub queues the given rect itself, so an enclosing layout group is not rebuilt by
        /// this call.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect != null && !_pending.Contains(rect)) _pending.Add(rect);
        }

        /// <summary>Rebuilds the marked layouts (at Canvas.ForceUpdateCanvases and at the end of each frame).</summary>
        internal static void RebuildPending()
        {
            var pending = _pending.ToArray();
            _pending.Clear();
            foreach (var rect in pending) if (rect != null) ForceRebuildLayoutImmediate(rect);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Inputs(layoutRoot, true);
            Controllers(layoutRoot, true);
            Inputs(layoutRoot, false);
            Controllers(layoutRoot, false);
        }

        static bool Live(object c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        static void Inputs(Transform t, bool horizontal)
        {
            if (!t.gameObject.activeInHierarchy) return;
            // Unity descends into a child's subtree only when the child has an enabled layout
            // element or a layout group, but this stub walks every active descendant.
            foreach (Transform child in t) Inputs(child, horizontal);
            foreach (var e in t.GetComponents<ILayoutElement>())
                if (Live(e)) { if (horizontal) e.CalculateLayoutInputHorizontal(); else e.CalculateLayoutInputVertical(); }
        }

        static void Controllers(Transform t, bool horizontal)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var controllers = t.GetComponents<ILayoutController>();
            foreach (var c in controllers) if (c is ILayoutSelfController && Live(c)) Apply(c, horizontal);
            foreach (var c in controllers) if (!(c is ILayoutSelfController) && Live(c)) Apply(c, horizontal);
            // Unity stops descending at an object that has no enabled layout controller, but this
            // stub runs the controllers of every active descendant.
            foreach (Transform child in t) Controllers(child, horizontal);
        }

        static void Apply(ILayoutController c, bool horizontal) { if (horizontal) c.SetLayoutHorizontal(); else c.SetLayoutVertical(); }
    }
}
