using Obriren.UI;
using UnityEngine;

namespace Obriren
{
	public class StartScene : MonoBehaviour
	{
		/// <summary>
		/// Static flag survives scene reloads, so the logo popup shows only once per application
		/// run.
		/// </summary>
		static bool HasRunOnce = false;

		private void Awake()
		{
			// 인게임에서 처치할 수 있는 몬스터 수가 너무 많아지면, 프레임 드랍 현상으로 인한 멀티게임 버그가 발생할 수 있어서, 우선 60프레임으로 설정함.
			Application.targetFrameRate = 60;

			// 채택한 targetFrameRate의 값을 따르도록 설정함.
			QualitySettings.vSyncCount = 0;
		}

		void Start()
		{
			if (HasRunOnce == false)
			{
				// 개발사 로고
				UiManager.Instance.ShowPopupUI<UiLogoPopup>();
				HasRunOnce = true;
			}
			else
			{
				// 캐릭터 선택창(초기화 후 시작)
				UiManager.Instance.Init();
				UiManager.Instance.ShowPopupUI<UiStartPopup>();
			}
		}
	}
}
