/*
 * Hands the view between Cinemachine cameras by priority: the last active camera drops to 0, and
 * the new one rises to 10 and follows the target. Later duplicate instances are destroyed.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace Obriren
{
	public class CameraManager : MonoBehaviour
	{
		public static CameraManager Instance { get; private set; }

		private CinemachineCamera _current;

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
			}
			else
			{
				Destroy(gameObject);
			}
		}

		public void SwitchCamera(CinemachineCamera newCam, Transform target)
		{
			if (_current != null)
			{
				_current.Priority = 0;
			}

			_current = newCam;
			_current.Priority = 10; // 새 카메라를 최우선으로
			_current.Follow = target; // 플레이어 따라가기
		}
	}
}
