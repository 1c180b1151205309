/*
 * UI item for a player slot in a room, with a character icon, nickname, host marker and ready
 * marker. Init binds the text and image enums used by the setters. The host state decides whether
 * the ready marker can be shown, so SetHostText should run before SetReadyText.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiPlayerInfoItem : UiBase
    {
        #region Enum

        private enum ImageList
        {
            PlayerIconInRoom
        }

        private enum TextList
        {
            NicknameText,
            HostText,
            ReadyText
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


        public void SetCharacterImage(string character)
        {
            // Loads from Resources at "Sprite/" plus the name, e.g. "Knight" gives
            // "Sprite/Knight"; a missing sprite makes Resources.Load return null and clears the
            // icon.
            GetImage(ImageList.PlayerIconInRoom).sprite = Resources.Load<Sprite>("Sprite/" + character);
        }

        public void SetNickname(string nickname)
        {
            GetText(TextList.NicknameText).text = nickname;
        }

        public void SetReadyText(bool isReady)
        {
            // A host never shows the ready marker, so for a host the isReady value is ignored.
            if (!_isHost)
            {
                GetText(TextList.ReadyText).gameObject.SetActive(isReady);
            }
        }

        /// <summary>
        /// Defaults to false, so before SetHostText is called every slot is treated as a non-host.
        /// </summary>
        private bool _isHost;
        public void SetHostText(bool isHost)
        {
            _isHost = isHost;
            GetText(TextList.HostText).gameObject.SetActive(isHost);
            if (_isHost)
            {
                // Hides a ready marker that may already have been shown before this slot became
                // the host.
                GetText(TextList.ReadyText).gameObject.SetActive(false);
            }
        }
    }
}
