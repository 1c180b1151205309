/*
 * Moves a Rigidbody2D from Input System move events, routing each input through MessageBroker
 * instead of applying it directly. OnMove publishes a PlayerMovementData with an empty topic;
 * OnReceiveMessage stores its vector; FixedUpdate applies the stored vector every physics step.
 * The component is only registered with the broker while it is enabled.
 */
using Obriren.Utility.Messages;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Tests.Utility.Messages.Scenes
{
    [RequireComponent(typeof(Rigidbody2D))]
    [DisallowMultipleComponent]
    public class PlayerMovement : MonoBehaviour, IMessageReceiver<PlayerMovementData>
    {
        #region Serialized Fields

        [SerializeField] private float _speed;

        #endregion

        #region Private Fields

        private Rigidbody2D _rigidbody;
        /// <summary>
        /// Last vector received from the broker; it stays in effect until another message replaces
        /// it.
        /// </summary>
        private Vector2 _velocity;

        #endregion

        #region Message Receiver

        public void OnReceiveMessage(string topic, PlayerMovementData message)
        {
            // The topic is ignored, so a PlayerMovementData message on any topic changes this
            // object's velocity.
            _velocity = message.Vector;
        }

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody2D>();
        }

        private void OnEnable()
        {
            // Registration is paired with OnDisable, so a disabled object stops getting movement
            // messages.
            MessageBroker.Instance.RegisterReceiver(this);
        }

        private void OnDisable()
        {
            MessageBroker.Instance.UnregisterReceiver(this);
        }

        private void FixedUpdate()
        {
            // Position moves by velocity times _speed on each fixed step; with input (1, 0) and
            // _speed 0.1, the body moves 0.1 units right per step.
            _rigidbody.position += _velocity * _speed;
        }
        #endregion

        #region Event Callbacks

        // Input System
        public void OnMove(InputAction.CallbackContext context)
        {
            var velocity = context.ReadValue<Vector2>();
            // Sent with an empty topic instead of being written to _velocity, so the movement
            // reaches this object only through its broker registration.
            MessageBroker.Instance.SendMessage(string.Empty, new PlayerMovementData(velocity));
        }

        #endregion
    }
}
