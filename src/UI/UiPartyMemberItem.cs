/*
 * UI item for one party member row, showing a nickname and an HP bar image. Init binds the text
 * and image enums, and the setters then change the bound nickname text, its color and the bar
 * fill.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiPartyMemberItem : UiBase
    {
        #region Enum

        private enum ImageList
        {
            PartyHpBarImage
        }

        private enum TextList
        {
            NicknameText
        }

        #endregion Enum

        #region 초기화 메서드

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            BindText(typeof(TextList));
            BindImage(typeof(ImageList));

            return true;
        }

        #endregion

        public void SetNickname(string nickname)
        {
            // Wraps the name in angle brackets: "Ace" becomes "<Ace>".
            GetText(TextList.NicknameText).text = $"<{nickname}>";
        }

        public void SetNicknameColor(Color color)
        {
            GetText(TextList.NicknameText).color = color;
        }

        public void UpdateHpBar(float value)
        {
            // Expects a fraction, such as 0.75 for three quarters of the bar filled.
            GetImage(ImageList.PartyHpBarImage).fillAmount = value;
        }
    }
}
