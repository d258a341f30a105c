// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        internal bool down, pressedThisFrame;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedThisFrame;
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here, whereas Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl();
                return k;
            }
        }
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];

        // Called by the host between frames: keys held for this frame, and the ones that just went down.
        internal void SetFrame(ICollection<Key> held)
        {
            foreach (var k in keys.Values) k.pressedThisFrame = false;
            foreach (var key in held) { var k = this[key]; k.pressedThisFrame = !k.down; }
            foreach (var pair in keys) pair.Value.down = held.Contains(pair.Key);
        }
    }
}
