/*
 * Shows briefly and then closes itself: Init starts a coroutine that waits two seconds and then
 * asks UiManager to close this popup.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Obriren.UI
{
    public class UiOpenMouthPopup : UiPopup
    {
        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
            {
                return false;
            }

            StartCoroutine(ClosePopup());

            return true;
        }

        private IEnumerator ClosePopup()
        {
            yield return new WaitForSeconds(2f);
            UiManager.Instance.ClosePopupUI(this);
        }
    }
}
