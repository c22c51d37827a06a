/*
 * Drives the workshop's create page from the controller's current draft. The constructor looks up
 * every node once and wires clicks and input edits so they act on whichever draft the controller
 * holds at that moment. Apply redraws the page from that draft, choosing between the write step
 * and the result step, and returns false with the page hidden when there is no draft. The _bound
 * field records which draft's description was last copied into the input, so a redraw does not
 * overwrite what the user is typing. Fit scales reference thumbnails to fit inside their parent
 * frame.
 */
using System;
using LitMotion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ALLATRO.Game.Dye
{
    /// <summary>工坊 · 创建详情页的界面装配。</summary>
    public sealed class CreateBinder
    {
        /// <summary>
        /// Prefix shared by the node paths under the create page.
        /// </summary>
        private const string P = "Panel/Create/";
        /// <summary>
        /// How many seconds each placeholder example stays before the next one replaces it.
        /// </summary>
        private const float ExampleSeconds = 3.2f;
        private readonly WorkshopController _c;

        // 页面
        private readonly GameObject _page;
        private readonly GameObject _write, _result;
        private readonly TMP_Text _title, _count, _refName, _refHint;
        private readonly TMP_Text _line, _quote, _backLabel;

        // 输入区
        private readonly TMP_InputField _input;
        private readonly TextMeshProUGUI _placeholder;
        private readonly RawImage _thumb, _resultThumb;

        // 参考资料
        private readonly GameObject _thumbNode, _add, _remove, _resultThumbHolder;
        private readonly Button _make, _slot;
        /// <summary>
        /// The draft whose description was last pushed into the input. It is compared by reference,
        /// so the input is only reset when a different draft object appears.
        /// </summary>
        private CreateDraft _bound;

        public CreateBinder(UiNodes.Finder f, WorkshopController c)
        {
            _c = c;
            _page = f.Node("Panel/Create")?.gameObject;
            _title = f.Text(P + "Header/Title");
            UiNodes.OnClick(f.Button(P + "Header/Back"), () => c.CreateBack());

            // 填写
            _write = f.Node(P + "Write")?.gameObject;
            _input = f.Get<TMP_InputField>(P + "Write/Input");
            if (_input != null)
            {
                // Typing writes straight back into the current draft. If there is no draft, the
                // edit is discarded.
                _input.onValueChanged.AddListener(text =>
                {
                    if (_c.Creating != null) _c.Creating.Description = text ?? "";
                });
                _placeholder = _input.placeholder as TextMeshProUGUI;
            }

            _count = f.Text(P + "Write/Input/Count");
            _slot = f.Button(P + "Write/Ref/Slot");
            // Starts a reference pick with a localized prompt. It does nothing when there is no
            // draft.
            UiNodes.OnClick(_slot, () => _c.Creating?.PickReference(Locale.L("create.ref_pick")));
            _thumbNode = f.Node(P + "Write/Ref/Slot/Thumb")?.gameObject;
            _thumb = _thumbNode != null ? _thumbNode.GetComponent<RawImage>() : null;
            _add = f.Node(P + "Write/Ref/Slot/Add")?.gameObject;
            Button remove = f.Button(P + "Write/Ref/Slot/Remove");
            _remove = remove != null ? remove.gameObject : null;
            UiNodes.OnClick(remove, () => _c.Creating?.ClearReference());
            _refName = f.Text(P + "Write/Ref/Info/Name");
            _refHint = f.Text(P + "Write/Ref/Info/Hint");
            _make = f.Button(P + "Write/Make");
            UiNodes.OnClick(_make, () => _c.Creating?.Make());

            // 结果页
            _result = f.Node(P + "Result")?.gameObject;
            _line = f.Text(P + "Result/Card/Line");
            _quote = f.Text(P + "Result/Card/Quote");
            _resultThumbHolder = f.Node(P + "Result/Card/Thumb")?.gameObject;
            _resultThumb = f.Get<RawImage>(P + "Result/Card/Thumb/Image");
            UiNodes.OnClick(f.Button(P + "Result/Row/Edit"),
                () => { if (_c.Creating != null) _c.Creating.Current = CreateDraft.Step.Write; });
            Button back = f.Button(P + "Result/Row/Back");
            _backLabel = back != null ? back.GetComponentInChildren<TMP_Text>(true) : null;
            UiNodes.OnClick(back, _c.CloseCreate);
        }

        public bool Apply()
        {
            CreateDraft d = _c.Creating;
            UiNodes.Show(_page, d != null);
            if (d == null)
            {
                // Clearing this means that a draft shown again later gets its description copied
                // into the input once more.
                _bound = null;
                return false;
            }

            bool map = d.Kind == CreateKind.Map;
            UiNodes.SetText(_title, Locale.L("create.factory"));

            bool write = d.Current == CreateDraft.Step.Write;
            UiNodes.Show(_write, write);
            UiNodes.Show(_result, !write);

            if (_input != null && !ReferenceEquals(_bound, d))
            {
                // SetTextWithoutNotify keeps onValueChanged from firing, which would otherwise
                // write the same text back into the draft.
                _input.SetTextWithoutNotify(d.Description);
                _bound = d;
            }

            if (write)
            {
                UiNodes.SetText(_count, Locale.L("create.count", (d.Description ?? "").Length, CreateDraft.MaxChars));
                if (_placeholder != null)
                {
                    // Cycles the example number through 1, 2 and 3, changing every 3.2 seconds of
                    // unscaled time, so it ignores the time scale. For example, at 7.0 s, 7.0 /
                    // 3.2 truncates to 2, 2 % 3 = 2, so n = 3.
                    int n = 1 + (int)(Time.unscaledTime / ExampleSeconds) % 3;
                    _placeholder.text = Locale.L("create.placeholder",
                        Locale.L("create.example." + (map ? "map." : "draletro.") + n));
                }
                bool has = d.Reference != null;
                UiNodes.Show(_thumbNode, has);
                // The texture is only assigned when it has changed.
                if (_thumb != null && _thumb.texture != d.Reference) _thumb.texture = d.Reference;
                Fit(_thumb, d.Reference);
                UiNodes.Show(_add, !has);
                UiNodes.Show(_remove, has);
                UiNodes.SetText(_refName, has ? d.ReferenceName
                    : d.Picking ? Locale.L("create.ref_picking") : Locale.L("create.ref_add"));
                UiNodes.SetText(_refHint, has ? Locale.L("create.ref_hint")
                    : Locale.L("create.ref_kinds"));
                // While a pick is in progress, both Make and the slot are disabled, so a second
                // pick cannot start.
                UiNodes.SetUsable(_make, d.CanMake && !d.Picking);
                if (_slot != null) _slot.interactable = !d.Picking;
            }
            else
            {
                UiNodes.SetText(_line, Locale.L(map ? "create.result.coming.map" : "create.result.coming.draletro"));
                UiNodes.SetText(_quote, Locale.L("create.result.quote", d.Description.Trim()));
                UiNodes.Show(_resultThumbHolder, d.Reference != null);
                if (_resultThumb != null && _resultThumb.texture != d.Reference)
                    _resultThumb.texture = d.Reference;
                Fit(_resultThumb, d.Reference);
                UiNodes.SetText(_backLabel,
                    Locale.L(map ? "create.result.back.map" : "create.result.back.draletro"));
            }

            return true;
        }

        /// <summary>按原图比例装入父框(不裁、不变形)。</summary>
        private static void Fit(RawImage raw, Texture t)
        {
            if (raw == null || t == null) return;
            var r = raw.rectTransform;
            RectTransform pt = r.parent as RectTransform;
            // The box is the parent rect minus a 10-unit margin on each axis. It falls back to
            // 140×110 when there is no RectTransform parent or the parent width is not above 1.
            Vector2 box = pt != null && pt.rect.width > 1f
                ? pt.rect.size - new Vector2(10f, 10f)
                : new Vector2(140f, 110f);
            // The scale is the smaller of the two axis ratios, so the whole image fits without
            // cropping. For example, a 130×100 box and a 400×200 texture give k = min(0.325, 0.5)
            // = 0.325, which sizes the image to 130×65. Max(1, …) prevents division by zero.
            float k = Mathf.Min(box.x / Mathf.Max(1, t.width), box.y / Mathf.Max(1, t.height));
            Vector2 size = new Vector2(t.width * k, t.height * k);
            // Skips the layout writes when the size is already within 0.1 units of the target and
            // the anchors are already centred.
            if ((r.sizeDelta - size).sqrMagnitude < 0.01f && r.anchorMin == new Vector2(0.5f, 0.5f))
                return;
            // Centring the anchors and pivot makes sizeDelta equal the drawn size, and a zero
            // position centres the image in its parent.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = Vector2.zero;
        }
    }
}
