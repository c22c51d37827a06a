using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>
    /// A horizontal layout that WRAPS. <c>HorizontalLayoutGroup</c> never wraps, and a
    /// grid needs every chip the same width, which is exactly what a list of options
    /// must not be: each chip is as wide as its own words plus a small pad. One such
    /// group draws every option chip in the game.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class ChipFlow : LayoutGroup
    {
        public float spacingX = 12f, spacingY = 10f, chipHeight = 56f, labelPadding = 40f;
        public float minChipWidth = 96f;

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            SetLayoutInputForAxis(0, 0, 1, 0);
        }
        public override void CalculateLayoutInputVertical()
        {
            float h = Place(false);
            SetLayoutInputForAxis(h, h, 0, 1);
        }
        public override void SetLayoutHorizontal() { Place(true); }
        public override void SetLayoutVertical() { Place(true); }

        float Place(bool apply)
        {
            float avail = rectTransform.rect.width - padding.horizontal;
            float x = 0f, y = 0f;
            bool any = false;
            foreach (RectTransform child in rectChildren)
            {
                float w = Mathf.Min(Mathf.Max(ChipWidth(child), minChipWidth), Mathf.Max(avail, minChipWidth));
                if (any && x + w > avail)
                {
                    x = 0f;
                    y += chipHeight + spacingY;
                }
                if (apply)
                {
                    SetChildAlongAxis(child, 0, padding.left + x, w);
                    SetChildAlongAxis(child, 1, padding.top + y, chipHeight);
                }
                x += w + spacingX;
                any = true;
            }
            if (!any) { return 0f; }
            return padding.vertical + y + chipHeight;
        }

        float ChipWidth(RectTransform child)
        {
            // A chip reserves the room its LABEL NEEDS — never one shared width.
            var label = child.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label == null)
                return LayoutUtility.GetPreferredWidth(child);
            return label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x
                + labelPadding + label.margin.x + label.margin.z;
        }
    }
}
