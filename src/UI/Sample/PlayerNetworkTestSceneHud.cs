/*
 * Opens the UiInGameScene HUD through UiManager when the scene starts.
 */
using UnityEngine;

namespace Obriren.UI.Sample
{
    public class PlayerNetworkTestSceneHud : MonoBehaviour
    {
        private void Start()
        {
            UiManager.Instance.ShowSceneUI<UiInGameScene>();
        }
    }
}
