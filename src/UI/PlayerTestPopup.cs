/*
 * Shows a popup whose two buttons, once Init has bound them, raise DamageButtonClicked and
 * AddShieldButtonClicked. A click with no subscriber does nothing.
 */
using System;
using System.Threading.Tasks;
using UnityEngine.EventSystems;

namespace Obriren.UI
{
	public class PlayerTestPopup : UiPopup
	{
		public event Action DamageButtonClicked;
		public event Action AddShieldButtonClicked;
		private enum ButtonList
		{
			TakeDamageButton,
			AddShieldButton
		}
		public override async Task<bool> Init()
		{
			if (await base.Init() == false)
			{
				return false;
			}
			BindButton(typeof(ButtonList));
			GetButton((int)ButtonList.TakeDamageButton).BindEvent(() => { DamageButtonClicked?.Invoke(); }, null, UiEvent.Click);
			GetButton((int)ButtonList.AddShieldButton).BindEvent(() => { AddShieldButtonClicked?.Invoke(); }, null, UiEvent.Click);

			return true;
		}
	}
}
