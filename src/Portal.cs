/*
 * Implements a networked portal: while interaction is enabled, it moves the interacting object to
 * a target position that only the server writes. It then asks that object's champion to give up
 * control. Its UI canvas starts hidden and is shown or hidden from outside.
 */
using Obriren.Entity;
using Obriren.Entity.Champions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren
{
	public class Portal : NetworkBehaviour, IInteraction
	{
		[SerializeField] private NetworkVariable<Vector3> _targetPosition = new(writePerm: NetworkVariableWritePermission.Server);
		[SerializeField] private Canvas _interactionUiCanvas;
		private bool _caninteract = true;

		public int InteractionPriority => 2;
		public bool CanInteract => _caninteract;

		private void Start()
		{
			// 시작은 무조건 false
			_interactionUiCanvas.gameObject.SetActive(false);
		}

		public void SetInteractionUiVisible(bool isVisible)
		{
			_interactionUiCanvas.gameObject.SetActive(isVisible);
		}

		public bool TryInteraction(InputAction.CallbackContext ctx, GameObject interactor)
		{
			if (!CanInteract)
			{
				return false;
			}

			// Only the started phase teleports. Other phases still return true, so the interaction
			// counts as handled.
			if (ctx.started)
			{
				interactor.transform.position = _targetPosition.Value;
				interactor.GetComponent<BaseChampion>().SetCanControlRpc(false);
			}
			return true;
		}

		// 맵 끝 슬라임들을 처치하기 전까지는 상호작용 할 수 없게끔 설정하기 위함.
		public void SetCanInteract(bool value)
		{
			_caninteract = value;
		}

		// 어느 맵과 연결될지 설정
		public void SetTargetPos(Vector3 pos)
		{
			_targetPosition.Value = pos;
		}
	}
}
