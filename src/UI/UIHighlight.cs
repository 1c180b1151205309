/*
 * Switches a Selectable's look between a highlighted and a normal state for both mouse hover and
 * keyboard or gamepad selection. Each state swaps the button Image sprite, turns the extra
 * highlight objects on or off and recolors the first child TextMeshProUGUI label. Awake caches the
 * components and shows the normal state; Initialize can replace every setting at runtime and reset
 * to the normal state. Because each pointer and selection callback only sets a state, whichever
 * event fires last decides the look.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UIHighlight : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        #region Variables

        [Header("하이라이트 스프라이트")]
        [SerializeField] private Sprite _enterSprite;
        [SerializeField] private Sprite _exitSprite;

        [Header("하이라이트 텍스트 색상")]
        [SerializeField] private Color _enterTextColor = Color.white;
        /// <summary>
        /// Default normal-state text is light gray.
        /// </summary>
        [SerializeField] private Color _exitTextColor = new Color32(180, 180, 180, 255);

        [Header("하이라이트 시 활성화할 오브젝트")]
        [SerializeField] private List<GameObject> _highlightObjects = new();

        private Selectable _selectable;
        private Image _buttonImage;
        private TextMeshProUGUI _label;

        #endregion Variables

        #region UnityEvent

        private void Awake()
        {
            // Expects a Selectable on this same GameObject, and its Image is the one whose sprite
            // is swapped.
            _selectable = GetComponent<Selectable>();
            _buttonImage = _selectable.GetComponent<Image>();
            // The label is optional; every color change checks it for null.
            _label = GetComponentInChildren<TextMeshProUGUI>();

            // Only the exit sprite is applied here, without SetNativeSize, so the Image keeps its
            // layout size until the first state change.
            if (_exitSprite != null)
                _buttonImage.sprite = _exitSprite;

            foreach (GameObject obj in _highlightObjects)
                obj.SetActive(false);

            if (_label != null)
                _label.color = _exitTextColor;
        }

        #endregion UnityEvent

        #region SetType

        /// <summary>
        /// Must run after Awake, because it writes to the cached Image; color arguments left null
        /// keep the current colors.
        /// </summary>
        public void Initialize(
            Sprite enterSprite,
            Sprite exitSprite,
            Color? enterTextColor = null,
            Color? exitTextColor = null,
            IEnumerable<GameObject> highlightObjects = null)
        {
            _enterSprite = enterSprite;
            _exitSprite = exitSprite;

            if (enterTextColor.HasValue)
                _enterTextColor = enterTextColor.Value;
            if (exitTextColor.HasValue)
                _exitTextColor = exitTextColor.Value;

            // The list is replaced, not merged, and passing null leaves no highlight objects.
            _highlightObjects.Clear();
            if (highlightObjects != null)
                _highlightObjects.AddRange(highlightObjects);

            // Unlike Awake and ApplyExitState, this assigns the exit sprite without a null check.
            _buttonImage.sprite = _exitSprite;

            foreach (GameObject obj in _highlightObjects)
                obj.SetActive(false);

            if (_label != null)
                _label.color = _exitTextColor;
        }

        #endregion SetType

        #region Functions

        private void ApplyEnterState()
        {
            if (_enterSprite != null)
            {
                _buttonImage.sprite = _enterSprite;
                // Resizes the Image to the new sprite's pixel size, so enter and exit sprites of
                // different sizes change the button's size.
                _buttonImage.SetNativeSize();
            }

            foreach (GameObject obj in _highlightObjects)
                obj.SetActive(true);

            if (_label != null)
                _label.color = _enterTextColor;
        }

        private void ApplyExitState()
        {
            // With no exit sprite set, the enter sprite stays on screen after exit, while objects
            // and text color still reset.
            if (_exitSprite != null)
            {
                _buttonImage.sprite = _exitSprite;
                _buttonImage.SetNativeSize();
            }

            foreach (GameObject obj in _highlightObjects)
                obj.SetActive(false);

            if (_label != null)
                _label.color = _exitTextColor;
        }

        #endregion Functions

        #region Selectable

        // 키보드/게임패드 입력
        public void OnSelect(BaseEventData eventData) => ApplyEnterState();
        /// <summary>
        /// Deselect and pointer exit both restore the normal look, so moving the mouse off a button
        /// still selected by keyboard clears its highlight.
        /// </summary>
        public void OnDeselect(BaseEventData eventData) => ApplyExitState();

        // 마우스 입력
        public void OnPointerEnter(PointerEventData eventData) => ApplyEnterState();
        public void OnPointerExit(PointerEventData eventData) => ApplyExitState();

        #endregion Selectable
    }
}
