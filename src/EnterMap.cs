/*
 * Acts as a trigger area: when the locally owned champion enters, it gets this area's ground
 * tilemap and the view switches to this area's camera following it. All other colliders are
 * ignored.
 */
using Obriren.Entity.Champions;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Obriren
{
	public class EnterMap : MonoBehaviour
	{
		[SerializeField] private Tilemap _groundTilemap;
		[SerializeField] private CinemachineCamera _cinemachineCamera;

		private void OnTriggerEnter(Collider other)
		{
			if (other.TryGetComponent(out BaseChampion champion) && champion.IsOwner)
			{
				champion.GroundTilemap = _groundTilemap;

				if (CameraManager.Instance != null)
				{
					CameraManager.Instance.SwitchCamera(_cinemachineCamera, champion.transform);
				}
			}
		}
	}
}
