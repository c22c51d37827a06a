// Stand-in for Unity (uGUI ScrollRect, and the LoopScrollRect package): not Unity's code; only what ALLATRO's scripts call.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float verticalNormalizedPosition { get => _vertical; set => _vertical = Mathf.Clamp01(value); }
        float _vertical = 1f;
    }

    public interface LoopScrollPrefabSource
    {
        GameObject GetObject(int index);
        void ReturnObject(Transform trans);
    }

    public interface LoopScrollDataSource
    {
        void ProvideData(Transform transform, int idx);
    }

    /// <summary>
    /// A list of totalCount rows of which only a viewport's worth exist: rows come from the
    /// prefabSource, are parented under content in order and filled by the dataSource.
    /// </summary>
    public partial class LoopScrollRect : UIBehaviour
    {
        readonly List<(Transform row, int index)> _cells = new List<(Transform, int)>();

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public LoopScrollPrefabSource prefabSource { get; set; }
        public LoopScrollDataSource dataSource { get; set; }
        public int totalCount { get; set; }

        /// <summary>Returns every shown row and fills the viewport again from the row startItem.</summary>
        public void RefillCells(int startItem = 0)
        {
            ClearCells();
            if (content == null || prefabSource == null || dataSource == null) return;
            var view = viewport != null ? viewport : transform as RectTransform;
            float room = view != null && view.rect.height > 0f ? view.rect.height : Screen.height;
            float filled = 0f;
            for (int i = Mathf.Max(0, startItem); i < totalCount && filled < room; i++)
            {
                var row = Add(i);
                float h = row is RectTransform rt ? Mathf.Max(LayoutUtility.GetPreferredHeight(rt), rt.rect.height) : 0f;
                if (h <= 0f) break;
                filled += h;
            }
            if (content != null) LayoutRebuilder.MarkLayoutForRebuild(content);
        }

        /// <summary>Fills the shown rows again in place; rows past totalCount go back to the source.</summary>
        public void RefreshCells()
        {
            if (dataSource == null) return;
            for (int i = _cells.Count - 1; i >= 0; i--)
            {
                var (row, index) = _cells[i];
                if (row == null) { _cells.RemoveAt(i); continue; }
                if (index < totalCount) dataSource.ProvideData(row, index);
                else { _cells.RemoveAt(i); prefabSource?.ReturnObject(row); }
            }
            if (_cells.Count == 0 && totalCount > 0) RefillCells(0);
        }

        public void ClearCells()
        {
            var cells = _cells.ToArray();
            _cells.Clear();
            if (prefabSource != null) foreach (var (row, _) in cells) if (row != null) prefabSource.ReturnObject(row);
        }

        Transform Add(int index)
        {
            var go = prefabSource.GetObject(index);
            if (go == null) return null;
            var row = go.transform;
            row.SetParent(content, false);
            row.SetAsLastSibling();
            _cells.Add((row, index));
            dataSource.ProvideData(row, index);
            return row;
        }
    }

    public partial class LoopVerticalScrollRect : LoopScrollRect { }
}
