/*
 * A networked 2D player object where the owning client reads WASD for movement and mouse buttons
 * for two attacks. Each input is wrapped as an entity action and registered with the inherited
 * action manager in Awake. Update runs the actions and sets WALK or IDLE triggers, while
 * FixedUpdate pushes the stored velocity into the rigidbody, moves the camera and tints the
 * sprite. An attack disables movement, starts a per-action cooldown, hands attack data to the base
 * class and plays a three-clip animation, re-enabling movement when the clips end. Received attack
 * data either starts the tint cooldown for the attacker or despawns owners within range.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Obriren.Entity;
using Obriren.Entity.Actions;
using Obriren.Entity.Animation;
using Obriren.Network.RPC;
using Obriren.Utility;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Samples.Network
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkRigidbody2D))]
    public sealed class SimpleObject : BehavioralNetworkEntityBehaviour
    {
        /// <summary>
        /// Tracks one cancellable delay; a cooldown counts as running from StartTimeout until the
        /// delay finishes or is cancelled.
        /// </summary>
        private class TimeoutController
        {
            private Awaitable _awaitable = null;

            /// <summary>
            /// True when no delay was ever started or the last one has ended, because the finally
            /// block in StartTimeoutInternalAsync clears the field.
            /// </summary>
            public bool IsTimeout => _awaitable == null || _awaitable.IsCompleted;

            /// <summary>
            /// Restarting cancels any delay still running before a new one replaces it.
            /// </summary>
            public void StartTimeout(float duration, CancellationToken cancellationToken)
            {
                if (_awaitable != null && !_awaitable.IsCompleted)
                {
                    _awaitable.Cancel();
                }

                _awaitable = StartTimeoutInternalAsync(duration, cancellationToken);
            }

            public void StopTimeout()
            {
                if (_awaitable != null && !_awaitable.IsCompleted)
                {
                    _awaitable.Cancel();
                }
            }

            private async Awaitable StartTimeoutInternalAsync(float duration, CancellationToken cancellationToken)
            {
                try
                {
                    // Throws when the token or Cancel stops the wait, but the finally block below
                    // still runs either way.
                    await Awaitable.WaitForSecondsAsync(duration, cancellationToken);
                }
                finally
                {
                    _awaitable = null;
                }
            }
        }

        /// <summary>
        /// Turns held WASD keys into a velocity stored on the owning SimpleObject; the rigidbody
        /// receives it later in HandleMovement.
        /// </summary>
        private class EntityMoveAction : BaseEntityAction
        {
            private readonly SimpleObject _simpleObject;
            private readonly Keyboard _keyboard;

            public EntityMoveAction(SimpleObject simpleObject) : base("Move", true)
            {
                _simpleObject = simpleObject;
                // Keyboard.current is read once at construction, so the action keeps the keyboard
                // that was present when Awake ran.
                _keyboard = Keyboard.current;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool TryExecute()
            {
                Vector2 inputVector = Vector2.zero;

                // While the action is disabled the input stays zero, so running it during an
                // attack sets the velocity to zero instead of keeping the last one.
                if (_enabled)
                {
                    // Opposite keys cancel out: A and D together add left and right and give zero
                    // on x.
                    if (_keyboard.aKey.isPressed)
                    {
                        inputVector += Vector2.left;
                    }
                    if (_keyboard.dKey.isPressed)
                    {
                        inputVector += Vector2.right;
                    }
                    if (_keyboard.wKey.isPressed)
                    {
                        inputVector += Vector2.up;
                    }
                    if (_keyboard.sKey.isPressed)
                    {
                        inputVector += Vector2.down;
                    }
                }

                var originalVelocity = _simpleObject.LinearVelocity;

                // Normalizing keeps diagonal speed equal to straight speed: W and D give (1,1),
                // which normalizes to about (0.707,0.707), and Speed 2 makes it about (1.41,1.41).
                // Zero input stays zero.
                _simpleObject.LinearVelocity = inputVector.normalized * _simpleObject.Speed;

                // Returns true only when the velocity changed, so Update switches animation
                // triggers on starts, stops and turns rather than on every frame.
                return originalVelocity != _simpleObject.LinearVelocity;
            }
        }

        /// <summary>
        /// Left-click attack with its own 4-second cooldown, separate from the cooldown
        /// SimpleObject uses for tinting.
        /// </summary>
        private class Attack1Action : BaseEntityAction, IAsyncEntityAction
        {
            private readonly SimpleObject _simpleObject;
            private readonly TimeoutController _timeoutController;

            /// <summary>
            /// Holds the running ExecuteAsync so a second click is refused until the animation
            /// sequence ends.
            /// </summary>
            private Awaitable _animationAwaiter;

            public Attack1Action(SimpleObject simpleObject) : base("Attack1", true)
            {
                _simpleObject = simpleObject;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public override bool TryExecute()
            {
                // Only the spawned owner may attack, and only while this action is enabled.
                if (!_simpleObject.IsSpawned || !_simpleObject.IsOwner || !_enabled)
                {
                    return false;
                }
                else if ((_animationAwaiter != null && !_animationAwaiter.IsCompleted) || !_timeoutController.IsTimeout)
                {
                    return false;
                }

                // Started without awaiting; destroyCancellationToken is passed on to the cooldown
                // delay.
                _animationAwaiter = ExecuteAsync(_simpleObject.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                // The 4-second cooldown is checked here as well as in TryExecute.
                if (!_timeoutController.IsTimeout)
                {
                    return;
                }

                // attack logic
                _simpleObject.DisableMove();
                // Movement was just disabled and stays off until the finally block re-enables it.
                // The cooldown starts before any await, so a repeated click is refused at once.
                _timeoutController.StartTimeout(4.0f, token);

                var attackData = CreateAttackData();
                _simpleObject.Attack(attackData);

                try
                {
                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    // The completion source is handed to the animation coroutine, and this method
                    // resumes only once that coroutine sets it.
                    _simpleObject.StartCoroutine(_simpleObject._animationSynchronizer.StartAnimationsAsync(new string[] { "IDLE_TO_STARFINGER", "STARFINGER", "STARFINGER_TO_IDLE" }, false, awaitableCompletionSource));
                    await awaitableCompletionSource.Awaitable;
                }
                finally
                {
                    // Runs whether the animation completes or fails, restoring movement and
                    // allowing the next attack once the cooldown has also ended.
                    _animationAwaiter = null;
                    _simpleObject.EnableMove();
                }
            }

            private AttackData CreateAttackData()
            {
                var entityId = _simpleObject.NetworkObjectId;
                var serverTime = _simpleObject.NetworkManager.ServerTime.Time;
                var position = _simpleObject.transform.position;

                // Stamps the data with the network object id, the current server time and the
                // current position; the literal arguments are passed as they stand.
                return new AttackData(entityId, serverTime, 0, position, 0.0f, 100.0f, 1.0f, 1.0f);
            }
        }

        /// <summary>
        /// Right-click variant of Attack1Action with a 6-second cooldown and a different clip
        /// sequence; its gating and cleanup follow the same steps.
        /// </summary>
        private class Attack2Action : BaseEntityAction, IAsyncEntityAction
        {
            private readonly SimpleObject _simpleObject;
            private readonly TimeoutController _timeoutController;

            private Awaitable _animationAwaiter;

            public Attack2Action(SimpleObject simpleObject) : base("Attack2", true)
            {
                _simpleObject = simpleObject;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public override bool TryExecute()
            {
                if (!_simpleObject.IsSpawned || !_simpleObject.IsOwner || !_enabled)
                {
                    return false;
                }
                else if ((_animationAwaiter != null && !_animationAwaiter.IsCompleted) || !_timeoutController.IsTimeout)
                {
                    return false;
                }

                _animationAwaiter = ExecuteAsync(_simpleObject.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                {
                    return;
                }

                // attack logic
                _simpleObject.DisableMove();
                // A second right-click is refused for 6 seconds after this one starts, longer than
                // Attack1's 4.
                _timeoutController.StartTimeout(6.0f, token);

                var attackData = CreateAttackData();
                _simpleObject.Attack(attackData);

                try
                {
                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    _simpleObject.StartCoroutine(_simpleObject._animationSynchronizer.StartAnimationsAsync(new string[] { "BEFORE_PUNCH4", "PUNCH4", "AFTER_PUNCH4" }, false, awaitableCompletionSource));
                    await awaitableCompletionSource.Awaitable;
                }
                finally
                {
                    _animationAwaiter = null;
                    _simpleObject.EnableMove();
                }
            }

            private AttackData CreateAttackData()
            {
                var entityId = _simpleObject.NetworkObjectId;
                var serverTime = _simpleObject.NetworkManager.ServerTime.Time;
                var position = _simpleObject.transform.position;

                return new AttackData(entityId, serverTime, 0, position, 0.0f, 100.0f, 1.0f, 1.0f);
            }
        }

        /// <summary>
        /// Tint for a sprite whose cooldown is not running, picked by owner client id modulo the
        /// array length.
        /// </summary>
        private static readonly Color[] Colors = {
            Color.white,
            Color.blue,
            Color.green,
            Color.red,
            Color.yellow
        };

        private Camera _camera;
        private SpriteRenderer _spriteRenderer;
        private NetworkRigidbody2D _rigidbody2D;
        private NetworkAnimationSynchronizer _animationSynchronizer;

        private Mouse _mouse;

        /// <summary>
        /// Desired velocity written by the move action through LinearVelocity and applied to the
        /// rigidbody each physics step.
        /// </summary>
        private Vector2 _inputVector;
        private IEntityAction _moveAction;

        /// <summary>
        /// Started from received attack data about this object and read only for the sprite tint,
        /// apart from the per-action cooldowns.
        /// </summary>
        private readonly TimeoutController _timeoutController = new TimeoutController();

        /// <summary>
        /// Min holds the inspector value at 0.1 or more; the Speed setter does not clamp.
        /// </summary>
        [Min(0.1f)]
        [SerializeField]
        private float _speed = 1.0f;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            // Not awaited, so the spawn logging below does not wait for the RPC round trip.
            AfterNetworkSpawnAsync();

            Debug.LogFormat("Client {0} spawned", NetworkObject.OwnerClientId);
            Debug.LogFormat("Client {0}, IsOwner: {1}, IsServer {2}, HasAuthority: {3}", NetworkObject.OwnerClientId, IsOwner, IsServer, HasAuthority);
        }

        public override void OnNetworkDespawn()
        {
            // Cancels the tint cooldown so its delay does not keep running after despawn.
            _timeoutController.StopTimeout();
        }

        public float Speed { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _speed; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _speed = value; }
        public Vector2 LinearVelocity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _inputVector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _inputVector = value; }

        public void EnableMove()
        {
            _moveAction.Enable();
        }

        public void DisableMove()
        {
            _moveAction.Disable();
        }

        protected override void Awake()
        {
            base.Awake();

            // The main camera is required because HandleMovement moves it on every owner physics
            // step.
            _camera = GameObjectUtility.AssertNotNull<Camera>(Camera.main, "Main camera is null.");

            // Kept in a field so Update and EnableMove or DisableMove reach it directly, while the
            // attacks are looked up by name.
            _moveAction = new EntityMoveAction(this);

            _mouse = Mouse.current;
            _spriteRenderer = GameObjectUtility.AssertNotNull<SpriteRenderer>(GetComponent<SpriteRenderer>(), null);
            _rigidbody2D = GameObjectUtility.AssertNotNull<NetworkRigidbody2D>(GetComponent<NetworkRigidbody2D>(), null);
            _animationSynchronizer = GameObjectUtility.AssertNotNull<NetworkAnimationSynchronizer>(GetComponent<NetworkAnimationSynchronizer>(), null);

            EntityActionManager.AddAction(_moveAction);
            // The names given to the base constructors, Attack1 and Attack2, are the keys that
            // HandleAttack and HandleAttack2 pass to GetAction.
            EntityActionManager.AddAction(new Attack1Action(this));
            EntityActionManager.AddAction(new Attack2Action(this));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Update()
        {
            // Input is read only on the owning client; other instances get position through
            // NetworkRigidbody2D and flips through the RPC.
            if (!IsSpawned || !IsOwner)
            {
                return;
            }

            // Attacks run before movement, so an attack that disables movement this frame makes
            // the move action below produce zero velocity at once.
            if (_mouse.leftButton.wasPressedThisFrame)
            {
                HandleAttack();
            }
            if(_mouse.rightButton.wasPressedThisFrame)
            {
                HandleAttack2();
            }

            // Triggers change only when the velocity changed, so holding a key does not re-fire
            // WALK every frame.
            if (!_moveAction.TryExecute())
            {
                return;
            }

            if (_inputVector == Vector2.zero)
            {
                // The opposite trigger is reset first so a pending WALK cannot fire after IDLE was
                // requested.
                _animationSynchronizer.ResetTrigger("WALK");
                _animationSynchronizer.SetTrigger("IDLE");
                Debug.Log("Invoke IDLE animation");
            }
            else
            {
                _animationSynchronizer.ResetTrigger("IDLE");
                _animationSynchronizer.SetTrigger("WALK");
                Debug.Log("Invoke WALK animation");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void FixedUpdate()
        {
            // ShowAttackTimeout is not owner-gated, so each instance tints from its own cooldown
            // state.
            HandleMovement();
            ShowAttackTimeout();
        }

        private async Awaitable AfterNetworkSpawnAsync()
        {
            using var communicator = RpcCommunicator<int>.Create();
            // The two numbers are passed as given; the using declaration disposes the communicator
            // after the await returns.
            await communicator.SendMessage(1000, 10000);

            Debug.LogFormat("All the clients have sent pong");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void HandleMovement()
        {
            if (!IsOwner)
            {
                return;
            }

            _rigidbody2D.Rigidbody2D.linearVelocity = _inputVector;

            if (_inputVector.x != 0.0f)
            {
                // Sent every physics step while moving sideways, and moving right sends true.
                // Purely vertical movement keeps the last flip.
                SynchronizeSpriteFlipRpc(_inputVector.x > 0.0f);
            }

            var transformPosition = _rigidbody2D.transform.position;

            // A body at (3, 2, 0) puts the camera at (3, 2, -10), following only the owner's
            // object.
            transformPosition.z = transformPosition.z - 10.0f;

            _camera.transform.position = transformPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ShowAttackTimeout()
        {
            if (_timeoutController.IsTimeout)
            {
                // OwnerClientId 7 gives 7 % 5 = 2, which is green.
                _spriteRenderer.color = Colors[NetworkObject.OwnerClientId % (ulong)Colors.Length];
            }
            else
            {
                // Magenta shows that the cooldown started from this object's own attack data is
                // still running.
                _spriteRenderer.color = Color.magenta;
            }
        }

        private void HandleAttack()
        {
            // Looked up by name on each click; TryExecute returns false while on cooldown, while
            // an animation is running, or on a non-owner.
            if (!EntityActionManager.GetAction("Attack1").TryExecute())
            {
                Debug.Log("Cannot execute Attack1 action");
            }
        }

        private void HandleAttack2()
        {
            if (!EntityActionManager.GetAction("Attack2").TryExecute())
            {
                Debug.Log("Cannot execute Attack2 action");
            }
        }

        [Rpc(SendTo.Everyone)]
        private void SynchronizeSpriteFlipRpc(bool flipX)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            // SendTo.Everyone includes the sender, so the owner's own sprite is flipped through
            // this same path.
            _spriteRenderer.flipX = flipX;
        }

        protected override void OnAttackDataReceived(AttackData attackData)
        {
            Debug.LogFormat("Client {0} sent attack data and received Client{1}: {2}", attackData.EntityId, NetworkObject.OwnerClientId, attackData);

            // Data carrying this object's id means this object attacked, so only the tint cooldown
            // starts, using the duration from the data, and the attacker is not hit by itself.
            if (attackData.EntityId == NetworkObjectId)
            {
                _timeoutController.StartTimeout(attackData.Duration, this.destroyCancellationToken);
            }
            else
            {
                // An attacker at (0,0,0) and this object at (3,4,0) are 5 apart, so this object is
                // hit only if Range is greater than 5.
                if (Vector3.Distance(attackData.Position, transform.position) < attackData.Range)
                {
                    // Only the owning instance calls Despawn, so one call is made per hit object.
                    if (IsOwner)
                    {
                        NetworkObject.Despawn();
                    }
                }
            }
        }
    }
}
