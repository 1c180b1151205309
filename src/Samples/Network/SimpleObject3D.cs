/*
 * A network-spawned player character is driven by its owning client. Each frame the owner reads
 * keyboard and mouse input and runs named actions through the entity action manager. The physics
 * step then applies the resulting planar velocity to the network rigidbody. Number keys 1–9 spawn
 * monster prefabs beside the character and 0 despawns every object tagged Monster, running
 * directly on the server or via server RPCs from clients. Left and right clicks start two async
 * attacks that freeze movement, send attack data, play a three-clip animation and hold a cooldown.
 * Received attack data either tints the sprite for a while (own attacks) or lowers the owner's
 * health (other entities' attacks).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Obriren.Entity;
using Obriren.Entity.Actions;
using Obriren.Entity.Animation;
using Obriren.Entity.Champions;
using Obriren.Entity.Monster;
using Obriren.Network.RPC;
using Obriren.Utility;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Awaitable = UnityEngine.Awaitable;

namespace Obriren.Samples.Network
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkRigidbody))]
    public sealed class SimpleObject3D : BaseChampion
    {
        /// <summary>
        /// Times the magenta tint shown after this entity's own attack data arrives; it is separate
        /// from the per-attack controllers that gate cooldowns.
        /// </summary>
        private readonly TimeoutController _timeoutController = new();
        private NetworkRigidbody _rigidbody;
        private NetworkAnimationSynchronizer _animationSynchronizer;
        private Mouse _mouse;

        [Min(0.1f)] [SerializeField] private float _speed = 1;
        /// <summary>
        /// Planar velocity written by EntityMoveAction; HandleMovement maps x to world X and y to
        /// world Z.
        /// </summary>
        private Vector2 _inputVector;
        /// <summary>
        /// Supplies MonsterPrefabs, indexed by the pressed number key.
        /// </summary>
        private PlayerSpawner _playerSpawner;
        /// <summary>
        /// Index i holds digit key i+1, so key 1 spawns prefab 0 and key 9 spawns prefab 8.
        /// </summary>
        private KeyControl[] _keyControls;

        /// <summary>
        /// Idle tint picked by owner client id modulo 5, e.g. client 7 gives 7 % 5 = 2, green.
        /// </summary>
        private static readonly Color[] Colors =
        {
            Color.white,
            Color.blue,
            Color.green,
            Color.red,
            Color.yellow
        };


        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Started without awaiting, so the logging and key setup below run at once while the
            // message exchange continues.
            AfterNetworkSpawnAsync();
            Debug.LogFormat("Client {0} spawned", NetworkObject.OwnerClientId);
            Debug.LogFormat("Client {0}, IsOwner: {1}, IsServer {2}, HasAuthority: {3}", NetworkObject.OwnerClientId,
                IsOwner, IsServer, HasAuthority);

            // Update reads this array only once IsSpawned is true, after this method has filled
            // it.
            _keyControls = new KeyControl[]
            {
                Keyboard.current.digit1Key,
                Keyboard.current.digit2Key,
                Keyboard.current.digit3Key,
                Keyboard.current.digit4Key,
                Keyboard.current.digit5Key,
                Keyboard.current.digit6Key,
                Keyboard.current.digit7Key,
                Keyboard.current.digit8Key,
                Keyboard.current.digit9Key
            };
        }


        public override void OnNetworkDespawn()
        {
            // Cancels a pending tint timer so it does not keep running on a despawned object.
            _timeoutController.StopTimeout();
        }

        /// <summary>
        /// Length the Move action scales its normalized direction by; the Min attribute keeps the
        /// inspector value at 0.1 or above.
        /// </summary>
        public float Speed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _speed;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _speed = value;
        }

        /// <summary>
        /// Exposes the 2D input velocity, not the rigidbody's own velocity.
        /// </summary>
        public Vector2 LinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _inputVector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _inputVector = value;
        }

        /// <summary>
        /// The attacks call DisableMove when they start and EnableMove when they end; a disabled
        /// Move action still runs but produces a zero vector, stopping the character.
        /// </summary>
        public void EnableMove()
        {
            EntityActionManager.GetAction("Move").Enable();
        }

        public void DisableMove()
        {
            EntityActionManager.GetAction("Move").Disable();
        }

        public void PlaySound()
        {
        }

        protected override void Awake()
        {
            base.Awake();

            _mouse = Mouse.current;
            // RequireComponent guarantees the NetworkRigidbody exists; the animation synchronizer
            // has no such attribute and must be added to the object separately.
            _rigidbody = gameObject.GetComponent<NetworkRigidbody>().AssertNotNull();
            _animationSynchronizer = gameObject.GetComponent<NetworkAnimationSynchronizer>().AssertNotNull();
            // Looked up in the scene once, so a PlayerSpawner must already exist when this object
            // awakes.
            _playerSpawner = FindFirstObjectByType<PlayerSpawner>().AssertNotNull();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Update()
        {
            // Only the owning instance turns input into actions; other instances just mirror
            // networked state.
            if (!IsSpawned || !IsOwner)
            {
                return;
            }

            // Every digit pressed in the same frame spawns its own monster.
            for (var i = 0; i < _keyControls.Length; ++i)
            {
                if (_keyControls[i].wasPressedThisFrame)
                {
                    SpawnMonster(i);
                }
            }

            if (Keyboard.current.digit0Key.wasPressedThisFrame)
            {
                DespawnAllMonsters();
            }

            if (_mouse.leftButton.wasPressedThisFrame)
            {
                HandleAttack();
            }

            if (_mouse.rightButton.wasPressedThisFrame)
            {
                HandleAttack2();
            }

            // TryExecute returns true only when the velocity changed since the last call, so the
            // triggers below are set on a change and not every frame.
            if (!EntityActionManager.GetAction("Move").TryExecute())
            {
                return;
            }

            // A zero vector means the character just stopped, including when Move was disabled by
            // an attack.
            if (_inputVector == Vector2.zero)
            {
                _animationSynchronizer.ResetTrigger("WALK");
                _animationSynchronizer.SetTrigger("IDLE");
                return;
            }

            _animationSynchronizer.ResetTrigger("IDLE");
            _animationSynchronizer.SetTrigger("WALK");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void FixedUpdate()
        {
            // FixedUpdate runs on every instance: movement is owner-only, but each instance tints
            // its own sprite from its local tint timer.
            HandleMovement();
            ShowAttackTimeout();
        }

        private void SpawnMonster(int index)
        {
            // Network objects are spawned by the server, so a host spawns directly and a client
            // sends the request as an RPC.
            if (IsServer)
            {
                SpawnMonsterInternal(index);
            }
            else
            {
                SpawnMonsterRpc(index);
            }
        }

        private void DespawnAllMonsters()
        {
            if (IsServer)
            {
                DespawnAllMonstersInternal();
            }
            else
            {
                DespawnAllMonstersRpc();
            }
        }

        [Rpc(SendTo.Server)]
        private void SpawnMonsterRpc(int index)
        {
            // Drops the request when there is no NetworkManager or it is no longer listening.
            if (NetworkManager?.IsListening ?? false)
            {
                SpawnMonsterInternal(index);
            }
        }

        [Rpc(SendTo.Server)]
        private void DespawnAllMonstersRpc()
        {
            if (NetworkManager?.IsListening ?? false)
            {
                DespawnAllMonstersInternal();
            }
        }

        private void SpawnMonsterInternal(int index)
        {
            var prefabs = _playerSpawner.MonsterPrefabs;
            // Out-of-range keys are ignored, e.g. pressing 9 with three prefabs gives index 8 ≥ 3
            // and returns.
            if (prefabs == null || index < 0 || index >= prefabs.Count())
            {
                return;
            }

            var prefab = prefabs[index];
            // The monster appears 4 units to the right when flipX is set and 4 units to the left
            // otherwise.
            var direction = SpriteRenderer.flipX ? Vector3.right : Vector3.left;

            var monsterObject =
                Instantiate(prefab, transform.position + direction * 4, transform.rotation);

            // Spawning on the server replicates the new object to all clients.
            monsterObject.GetComponent<NetworkObject>().Spawn();
        }

        private void DespawnAllMonstersInternal()
        {
            // Relies on each tagged object carrying an IMonster component to despawn itself.
            var monsters = GameObject.FindGameObjectsWithTag("Monster");
            foreach (var monster in monsters)
            {
                var monsterObject = monster.GetComponent<IMonster>();
                monsterObject.Despawn();
            }
        }

        private async Awaitable AfterNetworkSpawnAsync()
        {
            // The using declaration disposes the communicator once the method finishes, and the
            // log after the await runs only after the send has finished.
            using var intCommunicator = RpcCommunicator<int>.Create();
            await intCommunicator.SendMessage(1000, 10000);

            Debug.LogFormat("All the clients have sent pong");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void HandleMovement()
        {
            if (!IsOwner)
            {
                return;
            }

            // The vertical component is overwritten with 0 on every owner physics step.
            _rigidbody.Rigidbody.linearVelocity = new Vector3(_inputVector.x, 0, _inputVector.y);
            // Facing changes only with horizontal input, so pressing only W or S keeps the last
            // facing.
            if (_inputVector.x != 0)
            {
                SynchronizeSpriteFlip(_inputVector.x > 0);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ShowAttackTimeout()
        {
            if (_timeoutController.IsTimeout)
            {
                // Once the timer has ended the sprite returns to the owner's color; while it runs
                // the sprite is magenta.
                SpriteRenderer.color = Colors[NetworkObject.OwnerClientId % (ulong)Colors.Length];
            }
            else
            {
                SpriteRenderer.color = Color.magenta;
            }
        }

        private void HandleAttack()
        {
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

        /// <summary>
        /// The names these actions pass to their base constructors ("Move", "Attack1", "Attack2")
        /// must match the strings used with EntityActionManager.GetAction.
        /// </summary>
        protected override IEnumerable<IChampionAction> GetAvailableActions()
        {
            return new List<IChampionAction>
            {
                new EntityMoveAction(this),
                new Attack1Action(this),
                new Attack2Action(this)
            };
        }

        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // Only data produced by this entity starts the tint timer, for the duration carried in
            // the attack data.
            if (attackData.EntityId == NetworkObjectId)
            {
                // Start timeout
                Debug.Log("Attack command successfully received");
                _timeoutController.StartTimeout(attackData.Duration, destroyCancellationToken);
            }

            Debug.LogFormat("Client {0} sent attack data and received Client{1}: {2}", attackData.EntityId,
                NetworkObject.OwnerClientId,
                attackData);
            // Health is written only on the owning instance, and data from this same entity never
            // lowers it.
            if (IsOwner && attackData.EntityId != NetworkObjectId)
            {
                _healthPoint.Value -= attackData.Damage;
            }
        }

        public override void ReviveRpc()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// IsTimeout is true when no timer has started or the last one finished; each start
        /// replaces the running timer.
        /// </summary>
        private class TimeoutController
        {
            private Awaitable _awaitable;

            public bool IsTimeout
            {
                get => _awaitable == null || _awaitable.IsCompleted;
            }

            public void StartTimeout(float duration, CancellationToken cancellationToken)
            {
                // Cancelling the running wait first means only the latest timer decides IsTimeout.
                if (_awaitable is { IsCompleted: false })
                {
                    _awaitable.Cancel();
                }

                _awaitable = StartTimeoutInternalAsync(duration, cancellationToken);
            }

            public void StopTimeout()
            {
                if (_awaitable is { IsCompleted: false })
                {
                    _awaitable.Cancel();
                }
            }

            private async Awaitable StartTimeoutInternalAsync(float duration, CancellationToken cancellationToken)
            {
                await Awaitable.WaitForSecondsAsync(duration, cancellationToken);
                // After a full wait the field is cleared, so IsTimeout reads true again.
                _awaitable = null;
            }
        }

        /// <summary>
        /// Turns WASD into the character's planar velocity each time the owner's Update runs it.
        /// </summary>
        private class EntityMoveAction : BaseEntityAction, IChampionAction
        {
            private readonly SimpleObject3D _simpleObject;
            private readonly Keyboard _keyboard;

            public EntityMoveAction(SimpleObject3D simpleObject) : base("Move", true)
            {
                _simpleObject = simpleObject;
                _keyboard = Keyboard.current;
            }

            public int Priority => 0;

            public bool IsReady => throw new NotImplementedException();

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool TryExecute()
            {
                // Opposite keys cancel, e.g. A with D gives zero; W with D gives (1,1), normalized
                // to about (0.707, 0.707) and then scaled by Speed.
                var newDirection = Vector2.zero;
                if (_enabled)
                {
                    if (_keyboard.aKey.isPressed)
                    {
                        newDirection += Vector2.left;
                    }

                    if (_keyboard.dKey.isPressed)
                    {
                        newDirection += Vector2.right;
                    }

                    if (_keyboard.wKey.isPressed)
                    {
                        newDirection += Vector2.up;
                    }

                    if (_keyboard.sKey.isPressed)
                    {
                        newDirection += Vector2.down;
                    }
                }

                var oldDirection = _simpleObject.LinearVelocity;
                _simpleObject.LinearVelocity = newDirection.normalized * _simpleObject.Speed;

                // Reporting only a change lets Update skip animation triggers while the velocity
                // stays the same.
                return oldDirection != _simpleObject.LinearVelocity;
            }
        }

        /// <summary>
        /// Left-click attack, which sends attack data and plays the starfinger animation sequence.
        /// </summary>
        private class Attack1Action : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly SimpleObject3D _simpleObject;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public Attack1Action(SimpleObject3D simpleObject) : base("Attack1", true)
            {
                _simpleObject = simpleObject;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 1;

            public bool IsReady => throw new NotImplementedException();

            /// <summary>
            /// Fails unless the object is spawned and owned, the action is enabled, no animation is
            /// still running and the cooldown has ended.
            /// </summary>
            public override bool TryExecute()
            {
                if (!_simpleObject.IsSpawned || !_simpleObject.IsOwner)
                {
                    return false;
                }

                if (!_enabled)
                {
                    return false;
                }

                if (_animationAwaiter is { IsCompleted: false } || !_timeoutController.IsTimeout)
                {
                    return false;
                }

                // Storing the awaitable makes further clicks fail while it runs; ExecuteAsync
                // clears it when the animation ends.
                _animationAwaiter = ExecuteAsync(_simpleObject.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                // Each attack has its own cooldown: 4 s for Attack1 and 3 s for Attack2. During
                // the cooldown nothing happens, and TryExecute returns false.
                if (_timeoutController.IsTimeout)
                {
                    // Movement is frozen before the attack is sent; the next Move run then zeroes
                    // the velocity.
                    _simpleObject.DisableMove();
                    // The cooldown counts from the click, so it overlaps the animation instead of
                    // starting after it.
                    _timeoutController.StartTimeout(4f, token);

                    var attackData = CreateAttackData();

                    _simpleObject.Attack(attackData);

                    try
                    {
                        var awaitableCompletionSource = new AwaitableCompletionSource();
                        // The animation coroutine runs on the character and is given the
                        // completion source; the await resumes once that source is completed.
                        _simpleObject.StartCoroutine(_simpleObject._animationSynchronizer.StartAnimationsAsync(
                            new[]
                            {
                                "idle_to_starfinger", "starfinger", "starfinger_to_idle"
                            }, false, awaitableCompletionSource));
                        await awaitableCompletionSource.Awaitable;
                    }
                    finally
                    {
                        // The finally block clears the running marker and restores movement even
                        // when the await ends by an exception, such as cancellation from the
                        // destroy token.
                        _animationAwaiter = null;
                        _simpleObject.EnableMove();
                    }
                }
            }

            private AttackData CreateAttackData()
            {
                var entityId = _simpleObject.NetworkObjectId;
                var timeValue = _simpleObject.NetworkManager.ServerTime.Time;
                var position = _simpleObject.transform.position;
                // Angle 0 when flipX is set and 180 otherwise; the hit point moves 4 units that
                // way, e.g. x = 10 becomes 14 or 6.
                var angle = _simpleObject.SpriteRenderer.flipX ? 0 : 180f;
                position.x += angle == 0 ? 4 : -4;

                // Arguments are positional, so their order must match the AttackData constructor
                // exactly.
                return new AttackData(
                    entityId,
                    timeValue,
                    1,
                    position,
                    angle,
                    51f,
                    new Vector2(8, 1f),
                    AttackDataType.Default,
                    AttackTargets.Monster,
                    1.0f,
                    2.0f,
                    false,
                    false,
                    true,
                    string.Empty,
                    1.0f,
                    1.0f,
                    null
                );
            }
        }

        /// <summary>
        /// Right-click attack, with the same flow as Attack1 but the punch4 animation sequence and
        /// its own attack values.
        /// </summary>
        private class Attack2Action : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly SimpleObject3D _simpleObject;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public Attack2Action(SimpleObject3D simpleObject) : base("Attack2", true)
            {
                _simpleObject = simpleObject;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 1;

            public bool IsReady => throw new NotImplementedException();

            /// <summary>
            /// Uses the same four guards as Attack1; its cooldown timer is separate, so one
            /// attack's cooldown never blocks the other.
            /// </summary>
            public override bool TryExecute()
            {
                if (!_simpleObject.IsSpawned || !_simpleObject.IsOwner)
                {
                    return false;
                }

                if (!_enabled)
                {
                    return false;
                }

                if (_animationAwaiter is { IsCompleted: false } || !_timeoutController.IsTimeout)
                {
                    return false;
                }

                _animationAwaiter = ExecuteAsync(_simpleObject.destroyCancellationToken);
                return true;
            }

            /// <summary>
            /// Same sequence as Attack1: freeze movement, start the cooldown, send the attack,
            /// await the animation, then restore movement.
            /// </summary>
            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (_timeoutController.IsTimeout)
                {
                    _simpleObject.DisableMove();
                    // This cooldown lasts 3 s and also counts from the click.
                    _timeoutController.StartTimeout(3, token);

                    var attackData = CreateAttackData();

                    _simpleObject.Attack(attackData);

                    try
                    {
                        var awaitableCompletionSource = new AwaitableCompletionSource();
                        _simpleObject.StartCoroutine(_simpleObject._animationSynchronizer.StartAnimationsAsync(
                            new[]
                            {
                                "idle_to_punch4", "punch4", "punch4_to_idle"
                            }, false, awaitableCompletionSource));
                        await awaitableCompletionSource.Awaitable;
                    }
                    finally
                    {
                        _animationAwaiter = null;
                        _simpleObject.EnableMove();
                    }
                }
            }

            private AttackData CreateAttackData()
            {
                // Passed in the argument slot where Attack1 passes 1.0f.
                const float range = 1.2f;
                var entityId = _simpleObject.NetworkObjectId;
                var timeValue = _simpleObject.NetworkManager.ServerTime.Time;
                var position = _simpleObject.transform.position;
                // Only a 1-unit offset here, e.g. x = 10 gives 11 when flipX is set and 9
                // otherwise.
                position.x += _simpleObject.SpriteRenderer.flipX ? 1 : -1;
                var angle = _simpleObject.SpriteRenderer.flipX ? 0 : 180f;

                // Unlike Attack1, this data carries two effect names as its final argument.
                return new AttackData(
                    entityId,
                    timeValue,
                    0,
                    position,
                    angle,
                    30f,
                    new Vector2(2, 2),
                    AttackDataType.Default,
                    AttackTargets.Monster,
                    range,
                    2.0f,
                    true,
                    false,
                    false,
                    string.Empty,
                    1.0f,
                    1.0f,
                    new[] { "Blood1", "Slash1" }
                );
            }
        }
    }
}
