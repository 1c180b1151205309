// Stand-in for the Input System's devices: one keyboard and one mouse that the host presses,
// releases and moves through InputHost; no gamepad is connected.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only part of Unity's Key enum is defined here (no numpad keys, for one), so any other key
    /// cannot be pressed or bound.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
        private readonly Dictionary<string, InputControl> _controls = new(StringComparer.OrdinalIgnoreCase);

        public string name { get; }

        protected InputDevice(string name) { this.name = name; }

        internal T Add<T>(string controlName, T control) where T : InputControl
        {
            control.name ??= controlName;
            control.device = this;
            _controls[controlName] = control;
            return control;
        }

        /// <summary>The control at a binding path's control part ("w", "leftButton"), or null.</summary>
        internal InputControl Find(string controlPath) => _controls.TryGetValue(controlPath, out var c) ? c : null;
        /// <summary>Synthetic controls (anyKey, shift) follow the keys after each state change.</summary>
        internal virtual void Refresh() { }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        private readonly Dictionary<Key, KeyControl> _keys = new();

        public static Keyboard current { get { InputHost.Ensure(); return _current ??= new Keyboard(); } }

        public ButtonControl anyKey { get; }
        public KeyControl this[Key key] => _keys[key];
        public KeyControl spaceKey => _keys[Key.Space];
        public KeyControl escapeKey => _keys[Key.Escape];
        public KeyControl aKey => _keys[Key.A];
        public KeyControl dKey => _keys[Key.D];
        public KeyControl fKey => _keys[Key.F];
        public KeyControl gKey => _keys[Key.G];
        public KeyControl pKey => _keys[Key.P];
        public KeyControl sKey => _keys[Key.S];
        public KeyControl wKey => _keys[Key.W];
        public KeyControl digit0Key => _keys[Key.Digit0];
        public KeyControl digit1Key => _keys[Key.Digit1];
        public KeyControl digit2Key => _keys[Key.Digit2];
        public KeyControl digit3Key => _keys[Key.Digit3];
        public KeyControl digit4Key => _keys[Key.Digit4];
        public KeyControl digit5Key => _keys[Key.Digit5];
        public KeyControl digit6Key => _keys[Key.Digit6];
        public KeyControl digit7Key => _keys[Key.Digit7];
        public KeyControl digit8Key => _keys[Key.Digit8];
        public KeyControl digit9Key => _keys[Key.Digit9];

        /// <summary>
        /// Unity's Keyboard exposes these as the public shiftKey, ctrlKey and altKey properties; in
        /// this stub they are reachable only through the "shift", "ctrl" and "alt" binding paths.
        /// </summary>
        private readonly ButtonControl _shift, _ctrl, _alt;

        private Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                _keys[key] = Add(ControlName(key), new KeyControl { keyCode = key });
            }
            anyKey = Add("anyKey", new ButtonControl());
            _shift = Add("shift", new ButtonControl());
            _ctrl = Add("ctrl", new ButtonControl());
            _alt = Add("alt", new ButtonControl());
        }

        /// <summary>The binding-path name of a key: Digit1 -> "1", LeftShift -> "leftShift".</summary>
        internal static string ControlName(Key key)
        {
            var s = key.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        internal override void Refresh()
        {
            anyKey.Set(_keys.Values.Any(k => k.isPressed));
            _shift.Set(_keys[Key.LeftShift].isPressed || _keys[Key.RightShift].isPressed);
            _ctrl.Set(_keys[Key.LeftCtrl].isPressed || _keys[Key.RightCtrl].isPressed);
            _alt.Set(_keys[Key.LeftAlt].isPressed || _keys[Key.RightAlt].isPressed);
        }

        internal static void Drop() => _current = null;
    }

    public class Mouse : InputDevice
    {
        private static Mouse _current;

        public static Mouse current { get { InputHost.Ensure(); return _current ??= new Mouse(); } }

        /// <summary>
        /// Unity's Mouse also has delta and scroll controls; this stub has neither, so bindings to
        /// them find no control.
        /// </summary>
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        private Mouse() : base("Mouse")
        {
            position = Add("position", new Vector2Control());
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
            Add("press", leftButton);
        }

        internal static void Drop() => _current = null;
    }

    public class Gamepad : InputDevice
    {
        /// <summary>No gamepad is connected to the stand-in.</summary>
        public static Gamepad current => null;
        private Gamepad() : base("Gamepad") { }
    }
}
