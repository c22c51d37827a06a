// Stand-in for Unity's Input System package (Keyboard, Mouse, controls): not its code; only what ALLATRO's scripts call. State is set by the player through StandIn.Host.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        /// <summary>
        /// The enum ends at F12 and has no members for Unity's OEM1 to OEM5 keys, so a name like
        /// "OEM1" fails Find's parse and falls through to the mouse names and the warning.
        /// </summary>
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract partial class InputControl
    {
        internal static readonly List<ButtonControl> Released = new List<ButtonControl>();
        internal static ButtonControl Find(string name)
        {
            if (Keyboard.current == null) return null;
            if (Enum.TryParse(name, true, out Key k) && k != InputSystem.Key.None) return Keyboard.current[k];
            var m = Mouse.current;
            switch (name.ToLowerInvariant())
            {
                case "mouse0": case "leftbutton": return m.leftButton;
                case "mouse1": case "rightbutton": return m.rightButton;
                case "mouse2": case "middlebutton": return m.middleButton;
            }
            Debug.LogWarning("No key named " + name);
            return null;
        }
        /// <summary>After a frame: keys pressed for one frame are let go, edges and the mouse delta reset.</summary>
        internal static void EndFrame()
        {
            foreach (var b in Released.ToArray()) b.Release();
            Released.Clear();
            Mouse.current?.delta.Set(Vector2.zero);
        }
    }

    public partial class Keyboard
    {
        public static Keyboard current { get; internal set; }
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) _keys[k] = new KeyControl(k, this); }

        public KeyControl this[Key key] => _keys[key];
        public ButtonControl anyKey { get; } = new ButtonControl();
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl kKey => this[Key.K];
        public KeyControl mKey => this[Key.M];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl f2Key => this[Key.F2];
    }

    public partial class Mouse
    {
        public static Mouse current { get; internal set; }
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        internal void MoveTo(Vector2 p) { delta.Set(delta.ReadValue() + p - position.ReadValue()); position.Set(p); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl
    {
        int _downFrame = -1, _upFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _downFrame == StandIn.Host.FrameCount;
        public bool wasReleasedThisFrame => _upFrame == StandIn.Host.FrameCount;

        internal virtual void Hold() { if (!isPressed) { isPressed = true; _downFrame = StandIn.Host.FrameCount + 1; } }
        internal virtual void Release() { if (isPressed) { isPressed = false; _upFrame = StandIn.Host.FrameCount + 1; } }
        internal void Press() { Hold(); Released.Add(this); }
    }

    public partial class KeyControl : ButtonControl
    {
        readonly Keyboard _keyboard;
        internal KeyControl(Key key, Keyboard keyboard) { keyCode = key; _keyboard = keyboard; }
        public Key keyCode { get; }
        internal override void Hold() { base.Hold(); _keyboard.anyKey.Hold(); }
        internal override void Release() { base.Release(); foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None && _keyboard[k].isPressed) return; _keyboard.anyKey.Release(); }
    }

    public partial class Vector2Control : InputControl
    {
        Vector2 _value;
        public Vector2 ReadValue() => _value;
        internal void Set(Vector2 v) => _value = v;
    }
}
