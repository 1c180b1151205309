/*
 * Handles owner-driven 2D movement. The owner sets a target velocity, and each FixedUpdate writes
 * it into the Rigidbody2D, alongside the required NetworkTransform and NetworkRigidbody2D.
 * Listeners are called with the stored velocity only when the body's velocity differed from it
 * before the write. On non-owners, the setters and FixedUpdate do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity
{
    [RequireComponent(typeof(NetworkTransform))]
    [RequireComponent(typeof(NetworkRigidbody2D))]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class NetworkTransformSynchronizer : NetworkBehaviour
    {
        /// <summary>
        /// Listeners are held until they unsubscribe or this component is destroyed, so a lambda
        /// or method group that nothing else references keeps receiving notifications.
        /// </summary>
        private readonly List<NetworkTransformChange> _listeners = new();

        private Rigidbody2D _rigidbody;

        private NetworkRigidbody2D _networkRigidbody;
        /// <summary>
        /// Holds the target velocity. Awake seeds it from the body so the first FixedUpdate raises
        /// no notification.
        /// </summary>
        private Vector2 _velocity;

        public event NetworkTransformChange OnTransformPositionChanged
        {
            add => _listeners.Add(value);
            // Removes by delegate equality.
            remove => _listeners.RemoveAll(@delegate => @delegate == value);
        }

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody2D>();
            _networkRigidbody = GetComponent<NetworkRigidbody2D>();
            _velocity = _rigidbody.linearVelocity;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _listeners.Clear();
        }

        private void FixedUpdate()
        {
            if (!IsOwner)
            {
                return;
            }

            // The check runs before the write. For example, with the body still and the input at
            // (1,0), listeners are notified once. Later frames match and stay silent unless
            // physics changes the body's velocity.
            bool isInputChanged = _rigidbody.linearVelocity != _velocity;

            _rigidbody.linearVelocity = _velocity;

            if (!isInputChanged)
            {
                return;
            }

            InvokeListeners();
        }

        public Rigidbody2D Rigidbody2D
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _rigidbody;
        }

        public NetworkRigidbody2D NetworkRigidbody2D
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _networkRigidbody;
        }

        public Vector2 Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _rigidbody.position;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Position writes from non-owners are dropped silently.
                if (!IsOwner)
                {
                    return;
                }

                _rigidbody.position = value;
            }
        }

        public Vector2 LinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _velocity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (!IsOwner)
                {
                    return;
                }

                _velocity = value;
            }
        }

        /// <summary>
        ///     사용자의 입력을 받아 캐릭터를 이동시킵니다. <see cref="FixedUpdate" /> 함수 내에서 적용
        /// </summary>
        /// <param name="velocity">입력을 통해 연산한 이동 속도</param>
        public void InputVelocity(Vector2 velocity)
        {
            // Works like the LinearVelocity setter: it is ignored off the owner and applied at the
            // next FixedUpdate.
            if (!IsOwner)
            {
                return;
            }

            _velocity = velocity;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InvokeListeners()
        {
            // Delegates run in subscription order. A listener that subscribes or unsubscribes
            // during this loop makes the List enumeration throw.
            foreach (NetworkTransformChange @delegate in _listeners)
            {
                @delegate.Invoke(_velocity);
            }
        }

        /// <summary>
        /// Lets this component be passed where a Rigidbody2D or NetworkRigidbody2D is expected.
        /// Both operators return the cached references, which are null before Awake.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Rigidbody2D(NetworkTransformSynchronizer transformSynchronizer)
        {
            return transformSynchronizer.Rigidbody2D;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator NetworkRigidbody2D(NetworkTransformSynchronizer transformSynchronizer)
        {
            return transformSynchronizer.NetworkRigidbody2D;
        }
    }
}
