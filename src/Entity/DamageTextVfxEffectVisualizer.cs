/*
 * Shows a floating damage number. Bind sets the text, OnEnable places it at a random offset, and
 * Start tweens it away and then destroys the object. The offset has a random angle and a length of
 * up to _randomness.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using DG.Tweening;
using Obriren.Utility;
using TMPro;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public sealed class DamageTextVfxEffectVisualizer : BaseVfxEffectVisualizer, IVfxEffectVisualizerDataBinder<float>
    {
        [SerializeField] private TextMeshProUGUI _text;
        [Range(0, 1)] [SerializeField] private float _randomness;

        [Min(0.1f)] [SerializeField] private float _duration;
        [Min(0.1f)] [SerializeField] private float _fadeoutDuration;

        private Vector2 _velocity;

        public void Bind(float damage)
        {
            _text.text = damage.ToString();
        }

        private void Awake()
        {
            _text.AssertNotNull();
        }

        private IEnumerator Start()
        {
            // The relative move shifts the text by the offset vector again. With _duration 1 and
            // _fadeoutDuration 0.5, the move lasts 1.5 s, the fade covers the last 0.5 s, and the
            // object is then destroyed.
            yield return DOTween.Sequence()
                .Append(_text.rectTransform
                    .DOMove(_velocity, _duration + _fadeoutDuration)
                    .SetRelative()
                )
                .Join(_text.DOFade(0, _fadeoutDuration)
                    .SetDelay(_duration)
                )
                .WaitForCompletion();
            Destroy(gameObject);
        }

        public override void OnEnable()
        {
            float angle = Random.value * Mathf.PI * 2;
            float mag = Random.value * _randomness;
            _velocity = new Vector2(Mathf.Cos(angle) * mag, Mathf.Sin(angle) * mag);
            _text.rectTransform.localPosition = _velocity;
        }

        public override void OnDisable()
        {
        }
    }
}
