/*
 * Caches the sibling Animator in Awake and forwards named parameter updates to it, picking the
 * Animator setter from the runtime type of the boxed value.
 */
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity
{
    [RequireComponent(typeof(Animator))]
    public abstract class BaseNetworkAnimationSynchronizer : NetworkBehaviour
    {
        /// <summary>
        /// The animator component.
        /// </summary>
        protected Animator _animator;

        /// <summary>
        /// Gets the animator component.
        /// </summary>
        protected virtual void Awake()
        {
            // Subclasses overriding Awake must call base.Awake, or _animator stays null when
            // InvokeAnimation runs.
            _animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Play the following animation state.
        /// </summary>
        public virtual void InvokeAnimation(string animationName, object value)
        {
            if (value is int integerValue)
            {
                _animator.SetInteger(animationName, integerValue);
            }
            else if (value is float floatValue)
            {
                _animator.SetFloat(animationName, floatValue);
            }
            else if (value is bool boolValue)
            {
                _animator.SetBool(animationName, boolValue);
            }
            else
            {
                // Any other value, including null or a boxed double, fires a trigger instead, so
                // passing 2.0 rather than 2.0f sets no float.
                _animator.SetTrigger(animationName);
            }
        }
    }
}
