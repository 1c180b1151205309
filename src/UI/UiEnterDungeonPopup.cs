/*
 * Shows a sequence of text sprites and switches input to the UI map while open. Each ConfirmText
 * press advances one sprite, and SkipText closes the popup at once. OnDisable removes both
 * handlers and returns input to the Player map.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.UI;

public class UiEnterDungeonPopup : UiPopup
{
    private enum ImageList
    {
        TextImage,
    }

    [SerializeField] private List<Sprite> _textSprites = new();

    private int index = 0;

    public async override Task<bool> Init() {
        if (!await base.Init())
            return false;

        BindImage(typeof(ImageList));
        InputManager.Instance.ChangeDefaultMap(InputDefaultMap.UI);

        // This needs at least one sprite in _textSprites, since index starts at 0.
        GetImage(ImageList.TextImage).sprite = _textSprites[index];
        InputManager.Instance.PlayerInput.actions["ConfirmText"].started += OnConfirmText;
        InputManager.Instance.PlayerInput.actions["SkipText"].started += OnSkipText;
        return true;
    }

    private void OnConfirmText(InputAction.CallbackContext context) {
        index++;
        // With three sprites, the first two presses show sprites 1 and 2, and the third press
        // reaches Count and closes the popup.
        if (index == _textSprites.Count) {
            OnSkipText(context);
            return;
        }

        GetImage(ImageList.TextImage).sprite = _textSprites[index];
    }

    private void OnSkipText(InputAction.CallbackContext context) {
        UiManager.Instance.ClosePopupUI(this);
    }

    protected override void OnDisable() {
        base.OnDisable();

        InputManager.Instance.PlayerInput.actions["ConfirmText"].started -= OnConfirmText;
        InputManager.Instance.PlayerInput.actions["SkipText"].started -= OnSkipText;

        InputManager.Instance.ChangeDefaultMap(InputDefaultMap.Player);
    }
}
