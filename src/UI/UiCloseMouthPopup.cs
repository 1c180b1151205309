/*
 * Plays a one-shot scene-change sound once initialization succeeds, waits 0.3 seconds, then asks
 * UiManager to close this popup, which only works while it is topmost.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Obriren.UI;

public class UiCloseMouthPopup : UiPopup
{
    public async override Task<bool> Init() {
        if (!await base.Init())
            return false;

        StartCoroutine(ClosePopup());
        return true;
    }

    IEnumerator ClosePopup() {
        AudioManager.Instance.PlayOneShot("event:/UI/scenceChange_1", gameObject);
        yield return new WaitForSeconds(0.3f);
        UiManager.Instance.ClosePopupUI(this);
    }
}
