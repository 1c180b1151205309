/*
 * Shows a series of text sprites one at a time. The ConfirmText action advances to the next
 * sprite, and SkipText or moving past the last sprite closes the popup. Each advance also reverses
 * the draw order of the children under Layers, so the layering flips back and forth between
 * sprites. Init subscribes both input handlers and OnDisable removes them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.UI
{
    public class UiMadnessPopup : UiPopup
    {
        private enum ImageList
        {
            TextImage,
        }
        
        private enum GameObjectList
        {
            Layers,
        }

        /// <summary>
        /// Index into _textSprites of the sprite on screen; it starts at 0, so Init needs at least
        /// one sprite in the list.
        /// </summary>
        private int index;
        
        [SerializeField]
        private List<Sprite> _textSprites = new();

        private bool _isReversed;
        
        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
            {
                return false;
            }

            BindImage(typeof(ImageList));
            BindObject(typeof(GameObjectList));
            
            GetImage(ImageList.TextImage).sprite = (_textSprites[index]);
            
            InputManager.Instance.PlayerInput
                .actions["ConfirmText"]
                .started += OnConfirmText;

            InputManager.Instance.PlayerInput
                .actions["SkipText"]
                .started += OnSkipText;
            
            return true;
        }

        private void OnConfirmText(InputAction.CallbackContext ctx)
        {
            index++;
            // With three sprites, two presses move index to 1 and 2; the third makes it 3, equal
            // to Count, which closes the popup instead of reading past the end.
            if (index == _textSprites.Count)
            {
                OnSkipText(ctx);
            }
            else
            {
                // The layers flip on every shown advance, so sprites at odd indices appear with
                // the order reversed.
                ToggleReverse();
                GetImage(ImageList.TextImage).sprite = (_textSprites[index]);
            }
        }

        private void OnSkipText(InputAction.CallbackContext ctx)
        {
            UiManager.Instance.ClosePopupUI(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            InputManager.Instance.PlayerInput
                .actions["ConfirmText"]
                .started -= OnConfirmText;
            
            InputManager.Instance.PlayerInput
                .actions["SkipText"]
                .started -= OnSkipText;
        }
        
        public void ToggleReverse()
        {
            Transform parent = GetObject(GameObjectList.Layers).transform;

            int count = parent.childCount;
            // Children are copied first because SetSiblingIndex reorders the parent while the
            // loops run; the array keeps the order from before any move.
            Transform[] children = new Transform[count];

            for (int i = 0; i < count; i++)
            {
                children[i] = parent.GetChild(i);
            }

            if (_isReversed)
            {
                // The captured order is the reversed one, so writing it back to front restores the
                // original order: C,B,A becomes A,B,C.
                for (int i = 0; i < count; i++)
                {
                    children[count - 1 - i].SetSiblingIndex(i);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // Child i moves to position count-1-i, so A,B,C becomes C,B,A.
                    children[i].SetSiblingIndex(count - 1 - i);
                }
            }

            _isReversed = !_isReversed;
        }
    }
}
