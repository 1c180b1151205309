// Stand-in for the Input System's InputAction: bindings to device controls (plain paths and 2D /
// 1D composites), evaluated each frame; started / performed / canceled fire as Unity does for
// Button, Value and PassThrough actions; ReadValue, WasPressed/ReleasedThisFrame, Enable/Disable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputAction : IDisposable
    {
        private const float PressPoint = 0.5f;

        internal readonly List<InputBindingData> _bindings = new();
        private bool _enabled;
        private object _value;
        private bool _down;
        private int _pressedFrame = -1, _releasedFrame = -1, _performedFrame = -1;

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public Guid id { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled => _enabled;
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        /// <summary>The control that drives the action's value now (null when at rest).</summary>
        public InputControl activeControl { get; private set; }
        public bool triggered => WasPerformedThisFrame();

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// Unity's InputAction has a public constructor, so actions can be made on their own; this
        /// one is internal, so only code in this assembly can create an action.
        /// </summary>
        internal InputAction(string name, InputActionType type, string expectedControlType, Guid id)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            this.id = id;
        }

        public void Enable()
        {
            if (_enabled) return;
            InputHost.Ensure();
            _enabled = true;
            phase = InputActionPhase.Waiting;
            InputHost.EnabledActions.Add(this);
            // Value actions check the initial state in the next update; Button and PassThrough take
            // the controls' state as it is (a key held while enabling does not press).
            if (type == InputActionType.Value)
            {
                _value = null;
                _down = false;
            }
            else
            {
                Read(out _value, out float magnitude, out _);
                _down = magnitude >= PressPoint;
            }
        }

        public void Disable()
        {
            if (!_enabled) return;
            _enabled = false;
            InputHost.EnabledActions.Remove(this);
            bool inProgress = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            _value = null;
            _down = false;
            activeControl = null;
            if (inProgress) Fire(InputActionPhase.Canceled);
            phase = InputActionPhase.Disabled;
        }

        public void Dispose() => Disable();

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!_enabled || _value == null) return default;
            if (_value is TValue v) return v;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}' whose value is a '{_value.GetType().Name}'");
        }

        public object ReadValueAsObject() => _enabled ? _value : null;
        public bool IsPressed() => _enabled && _down;
        public bool WasPressedThisFrame() => _enabled && _pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => _enabled && _releasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => _enabled && _performedFrame == Time.frameCount;

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        /// <summary>Reads the bindings and fires the phase changes they make (called by InputHost each state change).</summary>
        internal void Evaluate()
        {
            Read(out var value, out float magnitude, out var control);
            var old = _value;
            bool wasDown = _down;
            _value = value;
            activeControl = magnitude > 0f ? control : null;
            _down = magnitude >= PressPoint;
            if (_down && !wasDown) _pressedFrame = Time.frameCount;
            if (!_down && wasDown) _releasedFrame = Time.frameCount;
            bool inProgress = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            switch (type)
            {
                case InputActionType.Button:
                    if (_down && !wasDown && phase == InputActionPhase.Waiting)
                    {
                        Fire(InputActionPhase.Started);
                        if (_enabled) Fire(InputActionPhase.Performed);
                    }
                    else if (!_down && wasDown && inProgress) Fire(InputActionPhase.Canceled);
                    break;
                case InputActionType.Value:
                    if (magnitude > 0f)
                    {
                        if (phase == InputActionPhase.Waiting)
                        {
                            Fire(InputActionPhase.Started);
                            if (_enabled) Fire(InputActionPhase.Performed);
                        }
                        else if (!Equals(old, value)) Fire(InputActionPhase.Performed);
                    }
                    else if (inProgress) Fire(InputActionPhase.Canceled);
                    break;
                // PassThrough still takes the single strongest binding here and performs only when
                // that value changes; Unity's PassThrough skips conflict resolution and performs
                // on every change of any bound control.
                default:
                    if (!Equals(old, value)) Fire(InputActionPhase.Performed);
                    break;
            }
        }

        private void Fire(InputActionPhase p)
        {
            phase = p;
            if (p == InputActionPhase.Performed) _performedFrame = Time.frameCount;
            var ctx = new CallbackContext(this, p);
            var handlers = p switch { InputActionPhase.Started => started, InputActionPhase.Performed => performed, _ => canceled };
            if (handlers != null)
            {
                foreach (Action<CallbackContext> h in handlers.GetInvocationList())
                {
                    try { h(ctx); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            actionMap?.RaiseTriggered(ctx);
            if (p == InputActionPhase.Canceled && _enabled) phase = InputActionPhase.Waiting;
        }

        /// <summary>The binding with the largest actuation wins, as Unity's conflict resolution does.</summary>
        private void Read(out object value, out float magnitude, out InputControl control)
        {
            value = null;
            magnitude = 0f;
            control = null;
            foreach (var b in _bindings)
            {
                if (!b.Read(out var v, out float m, out var c)) continue;
                if (value == null || m > magnitude)
                {
                    value = v;
                    magnitude = m;
                    control = c;
                }
            }
        }

        public readonly struct CallbackContext
        {
            private readonly InputActionPhase _phase;

            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                this.action = action;
                _phase = phase;
            }

            public InputAction action { get; }
            public InputActionPhase phase => _phase;
            public bool started => _phase == InputActionPhase.Started;
            public bool performed => _phase == InputActionPhase.Performed;
            public bool canceled => _phase == InputActionPhase.Canceled;
            /// <summary>
            /// With the action at rest, activeControl is null, so a canceled callback after a
            /// release to zero or a Disable gets null here; Unity reports the control that caused
            /// the change.
            /// </summary>
            public InputControl control => action?.activeControl;
            /// <summary>
            /// Game time is given here; Unity's CallbackContext.time is the input event's timestamp
            /// on the realtime timeline.
            /// </summary>
            public double time => Time.timeAsDouble;

            public TValue ReadValue<TValue>() where TValue : struct => _phase == InputActionPhase.Canceled ? default : action.ReadValue<TValue>();
            public object ReadValueAsObject() => _phase == InputActionPhase.Canceled ? null : action.ReadValueAsObject();
            public bool ReadValueAsButton() => _phase != InputActionPhase.Canceled && action.IsPressed();
            public override string ToString() => $"{{ action={action} phase={_phase} }}";
        }
    }

    /// <summary>One binding of an action: a control path, or a composite with its parts.</summary>
    internal sealed class InputBindingData
    {
        public string Path;
        public string Name;
        public readonly List<InputBindingData> Parts = new();
        private string _layout, _controlPath;

        public string CompositeType;
        /// <summary>
        /// Mode 1 normalizes here and is the default; in Unity's 2DVector composite, 1 is Digital,
        /// which does not normalize, and the default 0 is DigitalNormalized.
        /// </summary>
        public int Mode = 1;

        public bool Read(out object value, out float magnitude, out InputControl control)
        {
            value = null;
            magnitude = 0f;
            control = null;
            if (CompositeType == null)
            {
                var c = Resolve();
                if (c == null) return false;
                value = c.ReadValueAsObject();
                magnitude = c.Magnitude();
                control = c;
                return true;
            }
            float Part(string part, ref InputControl strongest)
            {
                float best = 0f;
                foreach (var p in Parts.Where(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase)))
                {
                    var c = p.Resolve();
                    if (c == null) continue;
                    float m = c.Magnitude();
                    if (m > best) { best = m; strongest = c; }
                }
                return best;
            }
            switch (CompositeType.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                    var v = new Vector2(Part("right", ref control) - Part("left", ref control), Part("up", ref control) - Part("down", ref control));
                    if (Mode == 1 && v.sqrMagnitude > 0f) v = v.normalized;
                    value = v;
                    magnitude = v.magnitude;
                    return true;
                case "1daxis":
                case "axis":
                    float f = Part("positive", ref control) - Part("negative", ref control);
                    value = f;
                    magnitude = Math.Abs(f);
                    return true;
                default:
                    return false;
            }
        }

        private InputControl Resolve()
        {
            // "<Keyboard>/w", "<Mouse>/leftButton", "<Pointer>/position"; other devices are not connected.
            if (_layout == null)
            {
                var p = Path ?? "";
                int close = p.IndexOf('>');
                bool ok = p.StartsWith("<") && close > 0 && close + 2 <= p.Length;
                _layout = ok ? p.Substring(1, close - 1) : "";
                _controlPath = ok ? p.Substring(close + 2) : "";
            }
            InputDevice device = _layout switch
            {
                "Keyboard" => Keyboard.current,
                "Mouse" or "Pointer" => Mouse.current,
                _ => null,
            };
            return device?.Find(_controlPath);
        }
    }
}
