using UnityEngine.InputSystem;
using UnityEngine;

namespace Obriren
{
	public class InputManager : MonoBehaviour
	{
		public static InputManager Instance { get; private set; }
		public PlayerInput PlayerInput { get; private set; }

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
				DontDestroyOnLoad(gameObject);
			}
			else
			{
				// The duplicate goes with its GameObject and PlayerInput, and nothing below runs on it.
				Destroy(gameObject);
				return;
			}

			// Requires a PlayerInput on the same GameObject, or ChangeDefaultMap fails.
			PlayerInput = GetComponent<PlayerInput>();

			// 테스트를 위한 코드
			ChangeDefaultMap(InputDefaultMap.UI);
		}

		public bool ChangeDefaultMap(InputDefaultMap actionMap)
		{
			switch (actionMap)
			{
				case InputDefaultMap.Player:
					PlayerInput.SwitchCurrentActionMap("Player");
					return true;
				case InputDefaultMap.UI:
					PlayerInput.SwitchCurrentActionMap("UI");
					return true;
				// Returns false for unknown values without changing the active map.
				default: return false;
			}
		}
	}
}
