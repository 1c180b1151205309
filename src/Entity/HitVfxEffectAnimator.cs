/*
 * Plays a one-shot hit animation. Bind picks the clip by name and flips the sprite by side,
 * OnEnable indexes the controller's clips by name hash, and Start plays the chosen clip and
 * destroys the object after the clip's length. Bind must run before Start, and the name must match
 * a clip, or the dictionary lookup throws.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DG.Tweening;
using Obriren.Utility;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public sealed class HitVfxEffectAnimator : BaseVfxEffectVisualizer
    {
        [SerializeField] private Animator _animator;
        [SerializeField] private RuntimeAnimatorController _animatorController;

        private readonly Dictionary<int, AnimationClip> _clips = new();

        private SpriteRenderer _spriteRenderer;
        private int _animationHash;

        public void Bind(string animationName, Vector3 position)
        {
            _animationHash = Animator.StringToHash(animationName);

            // The sprite flips when this effect sits to the left of the given position, meaning
            // direction.x is negative.
            var direction = transform.position - position;
            _spriteRenderer.flipX = direction.x < 0;
        }

        private void Awake()
        {
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>().AssertNotNull();
            _animator.AssertNotNull();
            _animatorController.AssertNotNull();
        }

        private IEnumerator Start()
        {
            _animator.Play(_animationHash);
            AnimationClip clip = _clips[_animationHash];
            yield return new WaitForSeconds(clip.length);
            Destroy(gameObject);
        }

        public override void OnEnable()
        {
            _animator.runtimeAnimatorController = _animatorController;
            foreach (AnimationClip clip in _animator.runtimeAnimatorController.animationClips)
            {
                int hash = Animator.StringToHash(clip.name);
                // When clip names repeat, TryAdd keeps the first clip.
                _clips.TryAdd(hash, clip);
            }
        }

        public override void OnDisable()
        {
            _clips.Clear();
        }
    }
}
