/*
 * Turns Unity EventSystem callbacks on this object into calls to public Action fields that other
 * code assigns. Pointer, drag, hover, selection and submit events each go to their own field, and
 * submit reuses the click action. Every callback is ignored while SetInteractable has set the flag
 * to false. Pointer down and up also drive a pressed flag, which Update turns into one call to the
 * held action per frame.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiEventHandler : MonoBehaviour, IPointerClickHandler, IDragHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        IBeginDragHandler,
        IEndDragHandler,
        IPointerEnterHandler,
        IPointerExitHandler,
        ISelectHandler,
        IDeselectHandler,
        ISubmitHandler
    {
        /// <summary>
        /// Each field holds one delegate set by other code; a null field is skipped through the
        /// null-conditional Invoke.
        /// </summary>
        public Action OnClickHandler = null;
        /// <summary>
        /// This action is not tied to any event; Update calls it every frame while the pointer is
        /// held.
        /// </summary>
        public Action OnPointerPressedHandler = null;
        public Action OnPointerDownHandler = null;
        public Action OnPointerUpHandler = null;
        public Action OnPointerEnterHandler = null;
        public Action OnPointerExitHandler = null;
        public Action OnSelectHandler = null;
        public Action OnDeselectHandler = null;
        
        /// <summary>
        /// The drag actions receive the pointer event data as BaseEventData, so a handler must cast
        /// it back to PointerEventData to read position or delta.
        /// </summary>
        public Action<BaseEventData> OnDragHandler = null;
        public Action<BaseEventData> OnBeginDragHandler = null;
        public Action<BaseEventData> OnEndDragHandler = null;

        /// <summary>
        /// Becomes true only on an accepted pointer down and false on any pointer up.
        /// </summary>
        private bool _pressed = false;
        private bool _interactable = true;
        
        private void Update()
        {
            // The call rate follows the frame rate, so a one-second hold at 60 frames per second
            // gives about 60 calls.
            if(_pressed && _interactable)
            {
                OnPointerPressedHandler?.Invoke();
            }
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnClickHandler?.Invoke();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if(!_interactable) return;
            
            // A press that starts while not interactable is never recorded, so Update will not
            // fire for it.
            _pressed = true;
            OnPointerDownHandler?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // The press ends even while not interactable, so a release then is not lost.
            _pressed = false;
            if(!_interactable) return;
            
            OnPointerUpHandler?.Invoke();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnDragHandler?.Invoke(eventData);
        }
        
        public void OnBeginDrag(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnBeginDragHandler?.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnEndDragHandler?.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnPointerEnterHandler?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if(!_interactable) return;
            OnPointerExitHandler?.Invoke();
        }

        public void OnSelect(BaseEventData eventData)
        {
            if(!_interactable) return;
            OnSelectHandler?.Invoke();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if(!_interactable) return;
            OnDeselectHandler?.Invoke();
        }
        
        public void OnSubmit(BaseEventData eventData)
        {
            if(!_interactable) return;
            // Submit from keyboard or gamepad navigation runs the same action as a pointer click.
            OnClickHandler?.Invoke();
        }

        /// <summary>
        /// The pressed flag is left as it is, so if this turns true again during a hold, Update
        /// resumes the held calls.
        /// </summary>
        public void SetInteractable(bool value)
        {
            _interactable = value;
        }
    }
}
