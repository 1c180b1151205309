/*
 * Drives a UI panel with a nickname text and an interaction fill image. Init binds both through
 * the enum lists and starts the fill image empty and hidden. The setters look up bound elements by
 * enum value, so they need Init to have finished.
 */
using UnityEngine;
using System.Threading.Tasks;
using UnityEngine.UI;
using TMPro;

namespace Obriren.UI
{
	public class PayerCanvas : UiBase
	{
		private enum ImageList
		{
			InteractionImage,
			FillImage
		}
		private enum TextList
		{
			NickNameText
		}
		public override async Task<bool> Init()
		{
			if (await base.Init() == false)
			{
				return false;
			}
			BindImage(typeof(ImageList));
			BindText(typeof(TextList));
			GetImage((int)ImageList.FillImage).fillAmount = 0;
			GetImage((int)ImageList.FillImage).gameObject.SetActive(false);
			return true;
		}

		public void SetNickName(string nickName)
		{
			GetText((int)TextList.NickNameText).text = nickName;
		}

		public void SetNickNameColor(Color color)
		{
			GetText((int)TextList.NickNameText).color = color;
		}

		public void SetInteractionActive(bool isActive)
		{
			GetImage((int)ImageList.FillImage).gameObject.SetActive(isActive);
		}

		public void SetInteractionFillAmount(float amount)
		{
			GetImage((int)ImageList.FillImage).fillAmount = amount;
		}
	}
}
