// Stand-in for the Input System's update: the host presses, releases and moves the keyboard and
// mouse stand-ins; at the start of each frame the devices latch those changes in order and every
// enabled action evaluates its bindings and fires its callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public static class InputHost
    {
        private static readonly Queue<Action> _events = new();
        internal static readonly List<InputAction> EnabledActions = new();
        private static bool _hooked;

        private static readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["shift"] = "leftShift", ["ctrl"] = "leftCtrl", ["alt"] = "leftAlt", ["esc"] = "escape", ["return"] = "enter",
            ["lmb"] = "leftButton", ["rmb"] = "rightButton", ["mouse0"] = "leftButton", ["mouse1"] = "rightButton",
        };

        /// <summary>Presses a key or mouse button by its binding name ("w", "space", "leftShift", "1", "leftButton").</summary>
        public static void Press(string key) => Enqueue(key, true);
        public static void Release(string key) => Enqueue(key, false);

        /// <summary>Moves the mouse to a screen position (pixels).</summary>
        public static void MoveMouse(float x, float y)
        {
            var mouse = Mouse.current;
            _events.Enqueue(() => mouse.position._value = new Vector2(x, y));
        }

        internal static ButtonControl Resolve(string key)
        {
            string name = key?.Trim() ?? "";
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            if (_aliases.TryGetValue(name, out var alias)) name = alias;
            if (name.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && name.Length == 6) name = name.Substring(5);
            var control = (Mouse.current.Find(name) ?? Keyboard.current.Find(name)) as ButtonControl;
            if (control == null || control.name == "anyKey" || control.name == "shift" || control.name == "ctrl" || control.name == "alt" || control.name == "press")
            {
                throw new ArgumentException($"unknown key '{key}'");
            }
            return control;
        }

        private static void Enqueue(string key, bool down)
        {
            var control = Resolve(key);
            _events.Enqueue(() =>
            {
                control.Set(down);
                control.device.Refresh();
            });
        }

        internal static void Ensure()
        {
            if (_hooked) return;
            _hooked = true;
            Engine.EarlyUpdate += Update;
            Engine.Resetting += Reset;
        }

        private static void Update()
        {
            if (_events.Count == 0) Evaluate();
            while (_events.Count > 0)
            {
                _events.Dequeue()();
                Evaluate();
            }
        }

        private static void Evaluate()
        {
            foreach (var action in EnabledActions.ToList())
            {
                if (action.enabled) action.Evaluate();
            }
        }

        private static void Reset()
        {
            _events.Clear();
            EnabledActions.Clear();
            Keyboard.Drop();
            Mouse.Drop();
            PlayerInput.DropAll();
        }
    }
}
