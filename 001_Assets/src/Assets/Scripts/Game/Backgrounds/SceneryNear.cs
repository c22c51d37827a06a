using System.Collections.Generic;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The pack's near pieces (SceneryZone.Near): a few foreground props hung off the camera at the
    /// screen's bottom corners. <see cref="Avoid"/> takes, each frame, the viewport rects that must
    /// stay clear (the puck, the doors); a piece over one of them is hidden at the next
    /// <see cref="SetVisible"/>.
    /// </summary>
    public static class SceneryNear
    {
        public static bool Enabled = true;
        const float Margin = 0.18f;      // how far into the screen a piece stands, as a viewport share

        static Transform _root;
        static readonly List<Rect> _avoid = new List<Rect>();
        static readonly List<(GameObject Piece, Rect Rect)> _pieces = new List<(GameObject, Rect)>();

        /// <summary>The rects to keep clear this frame; null while nothing is shown.</summary>
        public static List<Rect> Avoid => _root != null ? _avoid : null;

        public static void Show(Camera cam, MapStylePack pack, ulong seed)
        {
            Clear();
            if (!Enabled || cam == null || pack == null || pack.Scenery == null) return;
            var rng = new SceneryLayout.Rng(seed ^ 0x4E454152UL);
            float tan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            foreach (SceneryPiece piece in pack.Scenery)
            {
                if (piece == null || piece.Prefab == null || piece.Zone != SceneryZone.Near) continue;
                int count = rng.Range(piece.CountMin, piece.CountMax + 1);
                for (int n = 0; n < count; n++)
                {
                    if (_root == null)
                    {
                        _root = new GameObject("SceneryNear").transform;
                        _root.SetParent(cam.transform, false);
                    }
                    bool left = rng.Value() < 0.5f;
                    float vx = left ? rng.Range(0f, Margin) : rng.Range(1f - Margin, 1f);
                    float vy = rng.Range(0f, Margin);
                    float dist = rng.Range(piece.DistMin > 0f ? piece.DistMin : 2f, piece.DistMax > 0f ? piece.DistMax : 4f);
                    float halfH = dist * tan, halfW = halfH * cam.aspect;
                    float scale = rng.Range(piece.ScaleMin, piece.ScaleMax);
                    GameObject go = Object.Instantiate(piece.Prefab, _root, false);
                    go.name = piece.Name + "_" + _pieces.Count;
                    go.transform.localPosition = new Vector3((vx * 2f - 1f) * halfW, (vy * 2f - 1f) * halfH, dist);
                    go.transform.localRotation = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
                    go.transform.localScale = Vector3.one * scale;
                    Vector2 size = new Vector2(piece.Size.x * scale / (2f * halfW), piece.Size.y * scale / (2f * halfH));
                    _pieces.Add((go, new Rect(vx - size.x * 0.5f, vy - size.y * 0.5f, size.x, size.y)));
                }
            }
        }

        public static void SetVisible(bool visible)
        {
            if (_root == null) return;
            if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
            foreach (var (piece, rect) in _pieces)
            {
                if (piece == null) continue;
                bool clear = true;
                foreach (Rect r in _avoid) if (r.Overlaps(rect)) { clear = false; break; }
                if (piece.activeSelf != clear) piece.SetActive(clear);
            }
        }

        public static void Clear()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
            _pieces.Clear();
            _avoid.Clear();
        }
    }
}
