// Stand-in for the Input System's controls: buttons, keys and 2D values that a device stand-in
// latches each frame, with pressed / released-this-frame as Unity reports them.
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => $"/{device?.name}/{name}";

        internal abstract object ReadValueAsObject();
        /// <summary>How far the control is actuated (0 = at rest), as Unity's EvaluateMagnitude.</summary>
        internal abstract float Magnitude();
        public override string ToString() => $"{GetType().Name}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        internal override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float _value;
        public override float ReadValue() => _value;
        internal override float Magnitude() => Math.Abs(_value);
    }

    public class ButtonControl : AxisControl
    {
        internal int _pressedFrame = -1;
        internal int _releasedFrame = -1;

        public float pressPoint { get; set; } = 0.5f;
        public bool isPressed => _value >= pressPoint;
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releasedFrame == Time.frameCount;

        /// <summary>Latches a new state in the current frame.</summary>
        internal void Set(bool down)
        {
            if (down == isPressed) return;
            _value = down ? 1f : 0f;
            if (down) _pressedFrame = Time.frameCount; else _releasedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;
        public override Vector2 ReadValue() => _value;
        internal override float Magnitude() => _value.magnitude;
    }
}
