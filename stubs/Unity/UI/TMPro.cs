// Stand-in for Unity's TextMeshPro package (TMPro): not Unity's code; only what ALLATRO's scripts call. Text sizes are estimated from the characters (no font is read).
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public partial class TMP_FontAsset : ScriptableObject { }

    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Vector4 margin { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>About half the font size per narrow character, a full one per wide (CJK) character, 1.2 per line; wraps at width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float widest = 0f;
            int lines = 0;
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            foreach (var line in Plain(text ?? "").Split('\n'))
            {
                float w = 0f;
                foreach (char c in line) w += (c >= 0x1100 ? 1f : 0.5f) * fontSize;
                // This stub wraps by dividing the line's estimated width evenly, whereas TMP
                // breaks lines at word boundaries using the font's glyph metrics.
                int count = wrap && w > width && width > 0f && !float.IsInfinity(width) ? Mathf.CeilToInt(w / width) : 1;
                widest = Mathf.Max(widest, count > 1 ? width : w);
                lines += count;
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }

        string Plain(string s)
        {
            // TMP leaves text that is not a recognised tag visible, but this stub drops everything
            // from any '<' to the next '>' when working out sizes.
            if (!richText || s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (close > i) i = close; else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight
        {
            get
            {
                float w = rectTransform != null ? rectTransform.rect.width : 0f;
                return GetPreferredValues(text, w > 0f ? w : float.PositiveInfinity, float.PositiveInfinity).y;
            }
        }
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }

    /// <summary>
    /// A text field: the player types into it (StandInType, through onValidateInput and
    /// characterLimit, firing onValueChanged) and submits it (StandInSubmit, or Enter while focused).
    /// </summary>
    public partial class TMP_InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }

        /// <summary>The field that has the keyboard (ActivateInputField or typed into), or null.</summary>
        public static TMP_InputField StandInFocused { get; private set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }
        public int characterLimit { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public bool isFocused => StandInFocused == this;
        string _text = "";
        int _caret;

        public string text
        {
            get => _text;
            set => Set(value, true);
        }

        public int caretPosition
        {
            get => _caret;
            set => _caret = Mathf.Clamp(value, 0, _text.Length);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == _text) return;
            _text = input;
            _caret = Mathf.Min(_caret, _text.Length);
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
            if (notify) onValueChanged.Invoke(_text);
        }

        /// <summary>
        /// TMP defers activation to the field's next Update, but here focus and onSelect happen at
        /// once.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (StandInFocused != this) { StandInFocused = this; onSelect.Invoke(_text); }
        }

        public void DeactivateInputField()
        {
            if (StandInFocused != this) return;
            StandInFocused = null;
            onEndEdit.Invoke(_text);
        }

        /// <summary>The player's typing at the caret; each character is validated as Unity's field does.</summary>
        public bool StandInType(string typed)
        {
            if (!IsActive() || !IsInteractable()) return false;
            ActivateInputField();
            foreach (char typedChar in typed ?? "")
            {
                if (characterLimit > 0 && _text.Length >= characterLimit) break;
                char c = onValidateInput != null ? onValidateInput(_text, _caret, typedChar) : typedChar;
                if (c == '\0') continue;
                int at = _caret;
                Set(_text.Insert(at, c.ToString()), true);
                _caret = Mathf.Min(at + 1, _text.Length);
            }
            return true;
        }

        /// <summary>Enter on the field: onSubmit, then the edit ends.</summary>
        public void StandInSubmit()
        {
            if (!IsActive()) return;
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (isFocused && keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
                StandInSubmit();
        }

        void OnDisable() { if (StandInFocused == this) StandInFocused = null; }
    }
}
