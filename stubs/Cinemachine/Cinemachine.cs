// Stand-in for Cinemachine 3 (Unity.Cinemachine): virtual cameras with a priority and a follow /
// look-at target, and the Perlin noise component's gains, kept as the state the code sets.
using System;
using UnityEngine;

namespace Unity.Cinemachine
{
    /// <summary>A camera's priority; an int converts to an enabled priority, as in Cinemachine 3.</summary>
    [Serializable]
    public struct PrioritySettings
    {
        public bool Enabled;
        [SerializeField] private int m_Value;

        public int Value { get => Enabled ? m_Value : 0; set => m_Value = value; }

        public static implicit operator int(PrioritySettings p) => p.Value;
        public static implicit operator PrioritySettings(int value) => new PrioritySettings { Enabled = true, m_Value = value };
        public override string ToString() => Value.ToString();
    }

    [Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public PrioritySettings Priority;
        public abstract Transform Follow { get; set; }
        public abstract Transform LookAt { get; set; }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public CameraTarget Target;

        public override Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }

        public override Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.CustomLookAtTarget = value != Target.TrackingTarget; Target.LookAtTarget = value; }
        }
    }

    public class CinemachineBasicMultiChannelPerlin : MonoBehaviour
    {
        public float AmplitudeGain = 1f;
        public float FrequencyGain = 1f;
    }
}
