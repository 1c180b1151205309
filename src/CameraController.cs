using UnityEngine;
using Unity.Cinemachine;

public class CameraController : MonoBehaviour
{
    private CinemachineCamera vCam;
    private CinemachineBasicMultiChannelPerlin noise;

    private void Awake()
    {
        // Takes whichever CinemachineCamera is found first; with none, noise stays null and shake
        // calls do nothing.
        vCam = FindAnyObjectByType<CinemachineCamera>();

        if (vCam == null)
        {
            Debug.LogError("CinemachineCamera를 찾을 수 없습니다!");
            return;
        }

        noise = vCam.GetComponentInChildren<CinemachineBasicMultiChannelPerlin>();

        if (noise == null)
        {
            Debug.LogError("CinemachineBasicMultiChannelPerlin 컴포넌트를 찾을 수 없습니다!");
        }
    }

    private void Start()
    {
        // Starts a shake at amplitude 5, frequency 1 as soon as the scene begins, and stops it
        // half a second later.
        ShakeCamera(5f, 1f);
        Invoke(nameof(StopCameraShake), 0.5f);
    }

    /// <summary>
    /// 카메라 셰이크 발생 (Perlin Noise)
    /// </summary>
    /// <param name="amplitude">셰이크 세기 (높을수록 강함)</param>
    /// <param name="frequency">셰이크 진동 빈도 (높을수록 빠른 흔들림)</param>
    public void ShakeCamera(float amplitude = 5f, float frequency = 1f)
    {
        // Gains stay as set until changed again; nothing here lets the shake fade out.
        if (noise != null)
        {
            noise.AmplitudeGain = amplitude;
            noise.FrequencyGain = frequency;
        }
    }

    /// <summary>
    /// 셰이크 즉시 종료
    /// </summary>
    public void StopCameraShake()
    {
        if (noise != null)
        {
            // Setting both gains to zero stops the Perlin motion at once.
            noise.AmplitudeGain = 0f;
            noise.FrequencyGain = 0f;
        }
    }
}
