/*
 * Drives a non-interactive UI Slider as a health bar, where callers set its maximum and current
 * value as integers, resize it and move it vertically. Awake caches the slider's RectTransform, so
 * the size properties fail before Awake has run. Sizes act on the slider's rect, while YPosition
 * moves this component's own transform.
 */
using System.Runtime.CompilerServices;
using Obriren.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public sealed class HealthPointBar : MonoBehaviour
    {
        [SerializeField] private Slider _slider;

        /// <summary>
        /// Cast from the slider's transform in Awake and null until then.
        /// </summary>
        private RectTransform _rectTransform;

        /// <summary>
        /// Width via sizeDelta; under stretched anchors this is an offset from the parent's size,
        /// not an absolute width.
        /// </summary>
        public float XSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _rectTransform.sizeDelta.x;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _rectTransform.sizeDelta = new Vector2(value, _rectTransform.sizeDelta.y);
        }

        public float YSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _rectTransform.sizeDelta.y;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, value);
        }

        public Vector2 Size
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _rectTransform.sizeDelta;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _rectTransform.sizeDelta = value;
        }

        /// <summary>
        /// World-space y of this object's transform; the setter keeps x and z.
        /// </summary>
        public float YPosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => transform.position.y;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => transform.position = new Vector3(transform.position.x, value, transform.position.z);
        }

        public void SetMaxHealth(int maxHealth)
        {
            _slider.maxValue = maxHealth;
        }

        public void SetHealthPoint(int healthPoint)
        {
            _slider.value = healthPoint;
        }

        public void Enable()
        {
            gameObject.SetActive(true);
        }

        public void Disable()
        {
            gameObject.SetActive(false);
        }

        private void Awake()
        {
            GameObjectUtility.AssertNotNull(_slider);
            // The cast needs the slider's transform to be a RectTransform, as under a Canvas;
            // otherwise it throws InvalidCastException.
            _rectTransform = (RectTransform)_slider.transform;
            _slider.interactable = false;
            _slider.wholeNumbers = true;
        }
    }
}
