/*
 * Base for networked monsters. It reads the starting stats from a profile into network variables,
 * registers the subclass's actions, and runs one current action at a time, which is replaced
 * either by priority or forcibly. On the server a health change can disable selection and the bar
 * and start DEATH at zero, while server and clients both play the hit flash and update the health
 * bar. Incoming attack data is applied by the owner, which subtracts damage, pushes the body back,
 * may start HIT, and broadcasts sound and effects by RPC. Movement helpers set velocity through
 * the NetworkRigidbody and keep the sprite's facing in step across peers through an RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Obriren.Entity.Animation;
using Obriren.Entity.Monster.Implementations;
using Obriren.Network;
using Obriren.Network.MessageQueue;
using Obriren.Network.RpcData;
using Obriren.Utility;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Obriren.Entity.Monster
{
    [RequireComponent(typeof(NetworkRigidbody))]
    public abstract partial class BaseMonster<TProfile> : BehavioralNetworkEntityBehaviour, IMonster<TProfile>, IMonster, IBehavioralNetworkEntity, INetworkEntity, IMonsterRenderer, IMonsterActionManager
        where TProfile : MonsterProfile
    {
        [SerializeField]
        private TProfile _profile;

        [SerializeField]
        private NetworkVariable<int> _healthPoint;

        [SerializeField]
        private NetworkVariable<float> _moveSpeed;

        [SerializeField]
        private NetworkVariable<float> _attackPoint;

        [SerializeField]
        private NetworkVariable<float> _attackCooldown;

        private NetworkRigidbody _networkRigidbody;
        private Rigidbody _rigidbody;
        private CapsuleCollider _collider;
        private EntitySelector _entitySelector;
        private NetworkAnimationSynchronizer _animationSynchronizer;
        /// <summary>
        /// The running action; it is only replaced through SafeUpdateAction or
        /// InterruptUpdateAction, which finish the old one before preparing the new.
        /// </summary>
        private IMonsterAction _action;
        /// <summary>
        /// Completes when the most recently started attack cooldown ends; AwaitAttackCooldown waits
        /// on it and then replaces it.
        /// </summary>
        private Awaitable _attackCooldownAwaitable;
        private Coroutine _hitEffectCoroutine;

        private SpriteRenderer _spriteRenderer;
        private HealthPointBar _healthPointBar;

        /// <summary>
        /// Set while a flip RPC is in flight and cleared when it arrives, so only one flip request
        /// is outstanding at a time.
        /// </summary>
        private bool _isSpriteRendererSynchronizing;

        /// <summary>
        /// While set, received hits still deal damage and knockback but do not start HIT; Attack
        /// sets it, and it is cleared when this monster's own attack data comes back.
        /// </summary>
        [NonSerialized]
        private bool _isHitLocked;

        

        protected override void Awake()
        {
            base.Awake();
            _networkRigidbody = GetComponent<NetworkRigidbody>();
            _rigidbody = GetComponent<Rigidbody>();
            _collider = GetComponent<CapsuleCollider>();
            _entitySelector = GetComponent<EntitySelector>();
            _animationSynchronizer = GetComponentInChildren<NetworkAnimationSynchronizer>();
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            _healthPointBar = GetComponentInChildren<HealthPointBar>();

            // Each stat starts from the profile value; later changes go through the properties
            // below and raise the matching On...Change events.
            _healthPoint = NetworkVariableProvider.CreateEveryoneReadonly(_profile.HealthPoint, false);
            _moveSpeed = NetworkVariableProvider.CreateEveryoneReadonly(_profile.MoveSpeed, false);
            _attackPoint = NetworkVariableProvider.CreateEveryoneReadonly(_profile.AttackPoint, false);
            _attackCooldown = NetworkVariableProvider.CreateEveryoneReadonly(_profile.AttackCooldown, false);

            // Every action the subclass supplies is registered so that GetAction can find it by
            // name later, which is how IDLE, DEATH and HIT are reached.
            foreach (var action in GetMonsterActions())
            {
                EntityActionManager.AddAction(action);
            }
            _collider.radius = _entitySelector.Radius;
            // A zero-second wait, so the first AwaitAttackCooldown call is not held back by a real
            // cooldown.
            _attackCooldownAwaitable = Awaitable.WaitForSecondsAsync(0.0f, destroyCancellationToken);

            // The bar's maximum is the starting health, so a profile with 100 HP shows 100 of 100.
            _healthPointBar.SetMaxHealth(_healthPoint.Value);
            _healthPointBar.SetHealthPoint(_healthPoint.Value);
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                // Server handler: reaching zero or below turns off selection and the bar and
                // starts DEATH through OnKilled; any loss restarts the hit flash, stopping the
                // previous one so the flash starts over instead of overlapping.
                _healthPoint.OnValueChanged += (previous, current) =>
                {
                    var difference = current - previous;
                    if (current <= 0)
                    {
                        _entitySelector.Disable();
                        _healthPointBar.Disable();
                        OnKilled();
                    }
                    if (difference < 0)
                    {
                        if (_hitEffectCoroutine != null)
                        {
                            StopCoroutine(_hitEffectCoroutine);
                        }
                        _hitEffectCoroutine = MonsterUtility.StartHitEffectAsync(this, 0.1f);
                    }
                };
                // Only the server picks the first action here.
                SafeUpdateAction(GetAction("IDLE"));
            }
            else
            {
                // Clients only mirror the visible results of a change; OnKilled and DEATH are left
                // to the server.
                _healthPoint.OnValueChanged += (previous, current) =>
                {
                    var difference = current - previous;
                    if (difference < 0)
                    {
                        if (_hitEffectCoroutine != null)
                        {
                            StopCoroutine(_hitEffectCoroutine);
                        }
                        _hitEffectCoroutine = MonsterUtility.StartHitEffectAsync(this, 0.1f);
                    }

                    if (current <= 0)
                    {
                        _entitySelector.Disable();
                        _healthPointBar.Disable();
                    }
                    
                };
            }
            // Subscribed on server and clients alike, so the bar follows every change of the
            // network variable.
            OnHealthPointChange += OnHealthPointChanged;
        }

        public override void Despawn()
        {
            // Starts no second DEATH action when DEATH is already running, for example when
            // despawn follows a kill; the health bar handler is unsubscribed either way.
            if (IsServer && CurrentAction is not {Name: "DEATH"})
            {
                SafeUpdateAction(GetAction("DEATH"));
            }
            OnHealthPointChange -= OnHealthPointChanged;
        }

        MonsterProfile IMonster.Profile => _profile;

        public TProfile Profile => _profile;

        public NetworkRigidbody NetworkRigidbody => _networkRigidbody;
        public Rigidbody Rigidbody => _rigidbody;

        public NetworkAnimationSynchronizer AnimationSynchronizer => _animationSynchronizer;

        public SpriteRenderer SpriteRenderer => _spriteRenderer;

        public HealthPointBar HealthPointBar => _healthPointBar;

        public int HealthPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _healthPoint.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _healthPoint.Value = value;
        }

        public float MoveSpeed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _moveSpeed.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _moveSpeed.Value = value;
        }

        public float AttackPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackPoint.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _attackPoint.Value = value;
        }

        public float AttackCooldown
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackCooldown.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _attackCooldown.Value = value;
        }

        /// <summary>
        /// These events attach directly to the network variables, so handlers receive the previous
        /// and current value of each change.
        /// </summary>
        public event NetworkVariable<int>.OnValueChangedDelegate OnHealthPointChange
        {
            add => _healthPoint.OnValueChanged += value;
            remove => _healthPoint.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnMoveSpeedChange
        {
            add => _moveSpeed.OnValueChanged += value;
            remove => _moveSpeed.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnAttackPointChange
        {
            add => _attackPoint.OnValueChanged += value;
            remove => _attackPoint.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnAttackCooldownChange
        {
            add => _attackCooldown.OnValueChanged += value;
            remove => _attackCooldown.OnValueChanged -= value;
        }

        public bool IsHitLocked => _isHitLocked;

        public IMonsterAction CurrentAction => _action;

        /// <summary>
        /// Handlers are kept in a list: adding the same delegate twice makes it run twice, and
        /// removing it drops one occurrence.
        /// </summary>
        public event Action OnDeath
        {
            add => _onDeathEvents.Add(value);
            remove => _onDeathEvents.Remove(value);
        }

        NetworkObject INetworkEntity.NetworkObject => NetworkObject;

        /// <summary>
        /// Waits until the pending cooldown has ended, then starts the next one from that moment.
        /// With AttackCooldown 2, a call at time 0 passes the initial zero wait and arms a wait
        /// ending at 2; a call at time 1 then waits until 2 and arms one ending at 4.
        /// </summary>
        public Coroutine AwaitAttackCooldown()
        {
            return StartCoroutine(InternalAwaitAttackCooldown());

            IEnumerator InternalAwaitAttackCooldown()
            {
                yield return _attackCooldownAwaitable;
                _attackCooldownAwaitable = Awaitable.WaitForSecondsAsync(AttackCooldown, destroyCancellationToken);
            }
        }


        public void LockHitLock()
        {
            _isHitLocked = true;
        }

        public void UnlockHitLock()
        {
            _isHitLocked = false;
        }


        public IMonsterAction GetAction(string actionName)
        {
            return (IMonsterAction)EntityActionManager.GetAction(actionName);
        }

        /// <summary>
        /// Asks every peer to set flipX. It does nothing if the sprite already has that value or if
        /// an earlier request has not come back yet, so a differing request made in the meantime is
        /// dropped, not queued.
        /// </summary>
        public virtual void SynchronizeSpriteFlip(bool flip)
        {
            if (_isSpriteRendererSynchronizing)
            {
                return;
            }

            var current = _spriteRenderer.flipX;
            if (flip == current)
            {
                return;
            }

            _isSpriteRendererSynchronizing = true;
            SynchronizeSpriteFlipRpc(flip);
        }


        /// <summary>
        /// Returns the flipX value the sprite needs in order to face along the given direction; the
        /// movement helpers and GetForwardVector rely on this meaning.
        /// </summary>
        public abstract bool RotateSpriteForward(Vector3 vector);
        
        /// <summary>
        /// Locks hits before attacking so that incoming hits cannot start HIT during the attack;
        /// OnAttackDataReceived unlocks when attack data carries this object's id.
        /// </summary>
        public override void Attack(AttackData attackData)
        {
            LockHitLock();
            base.Attack(attackData);
        }

        protected abstract IEnumerable<IMonsterAction> GetMonsterActions();
        
        /// <summary>
        /// Only the server or the owner may change actions. The current action is kept while it is
        /// still running and has a strictly higher priority; on a tie the new one wins. For
        /// example, with priority 5 still running, a new 3 is refused, while a new 5 finishes the
        /// old action and is prepared. action must not be null.
        /// </summary>
        public bool SafeUpdateAction(IMonsterAction action)
        {
            if (!IsServer && !IsOwner)
            {
                return false;
            }
            if (_action is { IsFinished: false } && _action.Priority > action.Priority)
            {
                return false;
            }
            _action?.Finish();
            _action = action;
            _action.Prepare();
            return true;
        }

        public bool SafeUpdateAction(string actionName)
        {
            return SafeUpdateAction(GetAction(actionName));
        }

        /// <summary>
        /// Like SafeUpdateAction but without the priority check, so it replaces whatever is
        /// running.
        /// </summary>
        public bool InterruptUpdateAction(IMonsterAction action)
        {
            if (!IsServer && !IsOwner)
            {
                return false;
            }
            _action?.Finish();
            _action = action;
            _action.Prepare();
            return true;
        }

        public bool InterruptUpdateAction(string actionName)
        {
            return InterruptUpdateAction(GetAction(actionName));
        }

        public IEnumerator MoveForwardAsync(float durationSeconds)
        {
            yield return MoveAsync(GetForwardVector(), durationSeconds);
        }

        public IEnumerator MoveForwardAsync(float scale, float durationSeconds)
        {
            yield return MoveAsync(GetForwardVector(), scale, durationSeconds);
        }
        
        public IEnumerator MoveAsync(Vector3 direction, float durationSeconds)
        {
            // Directions that already have unit length are kept as they are; others are
            // normalized, and a zero vector stays zero, so the monster stands still.
            if (!Mathf.Approximately(direction.sqrMagnitude, 1.0f))
            {
                direction = direction.normalized;
            }

            // Purely vertical movement keeps the current facing.
            if (direction.x != 0.0f)
            {
                SynchronizeSpriteFlip(RotateSpriteForward(direction));
            }
            NetworkRigidbody.SetLinearVelocity(direction * MoveSpeed);
            yield return new WaitForSeconds(durationSeconds);
            // After the duration the velocity is set to zero, not to what it was before the call.
            NetworkRigidbody.SetLinearVelocity(Vector3.zero);
        }

        /// <summary>
        /// Same as above with a scaled speed: MoveSpeed 4 and scale 1.5 give 6 units per second.
        /// </summary>
        public IEnumerator MoveAsync(Vector3 direction, float scale, float durationSeconds)
        {
            if (!Mathf.Approximately(direction.sqrMagnitude, 1.0f))
            {
                direction = direction.normalized;
            }

            if (direction.x != 0.0f)
            {
                SynchronizeSpriteFlip(RotateSpriteForward(direction));
            }
            NetworkRigidbody.SetLinearVelocity(direction * (MoveSpeed * scale));
            yield return new WaitForSeconds(durationSeconds);
            NetworkRigidbody.SetLinearVelocity(Vector3.zero);
        }

        public IEnumerator MovePositionAsync(Vector3 position)
        {
            var transform = this.transform;
            // Moves in a straight line at fixed speed until it is within 1 unit of the target, or
            // until the straight path's travel time has passed, so a monster that is blocked or
            // knocked aside stops where it is instead of waiting forever.
            var velocity = (position - transform.position).normalized * MoveSpeed;
            if (velocity.x != 0.0f)
            {
                SynchronizeSpriteFlip(RotateSpriteForward(velocity));
            }
            NetworkRigidbody.SetLinearVelocity(velocity);
            // For example, a target 10 units away at MoveSpeed 5 gives a 2-second limit, checked
            // once per physics step.
            var arrivalTime = Time.time + Vector3.Distance(transform.position, position) / MoveSpeed;
            while (Mathf.Abs(Vector3.Distance(transform.position, position)) > 1.0f && Time.time < arrivalTime)
            {
                yield return new WaitForFixedUpdate();
            }
            NetworkRigidbody.SetLinearVelocity(Vector3.zero);
        }
        
        /// <summary>
        /// Returns the horizontal direction the sprite faces now: left if flipX equals what
        /// RotateSpriteForward gives for left, otherwise right.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3 GetForwardVector()
        {
            var vector = Vector3.left;
            if (RotateSpriteForward(vector) != _spriteRenderer.flipX)
            {
                vector = Vector3.right;
            }
            return vector;
        }

        /// <summary>
        /// Runs the handlers registered through OnDeath, iterating the list through ToModifiable.
        /// </summary>
        protected virtual void InvokeDeathEvent()
        {
            foreach (var action in _onDeathEvents.ToModifiable())
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Further damage after death raises the server health handler again with a value at or
        /// below zero; this check keeps DEATH from being restarted then. Otherwise DEATH replaces
        /// any running action regardless of priority.
        /// </summary>
        protected virtual void OnKilled()
        {
            if (_healthPoint.Value <= 0 && CurrentAction.Name is "DEATH")
            {
                return;
            }
            InterruptUpdateAction(GetAction("DEATH"));
        }
        
        /// <summary>
        /// Only the owner applies hits, and a monster already in DEATH ignores them.
        /// </summary>
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            if (!IsOwner || CurrentAction.Name is "DEATH")
            {
                return;
            }

            // This monster's own attack data coming back ends the hit lock set in Attack, even
            // when that attack does not target monsters.
            if (attackData.EntityId == NetworkObjectId)
            {
                UnlockHitLock();
            }
            if (attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                // Damage rounds up, so 2.1 removes 3 HP and 0 removes nothing.
                _healthPoint.Value -= (int)Mathf.Ceil(attackData.Damage);
                Debug.LogFormat("Knockback received: {0}", attackData.Knockback);
                StartCoroutine(AddKnockBack(attackData));
                // HIT is optional and goes through the priority check, so it cannot replace a
                // running action of higher priority.
                if (!_isHitLocked)
                {
                    var hitAction = GetAction("HIT");
                    if (hitAction is not null)
                    {
                        Debug.Log("Hit animation");
                        SafeUpdateAction(hitAction);
                    }
                }
                if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                {
                    SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
                }
                SpawnHitVfxEffectsRpc(attackData);
            }
        }
        
        
        /// <summary>
        /// Backing list for the OnDeath event.
        /// </summary>
        private readonly System.Collections.Generic.List<Action> _onDeathEvents = new();
        
        
        
        /// <summary>
        /// Sent to every peer, including the sender, so the sound plays everywhere.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        protected void SynchronizeHitEffectSoundRpc(string path)
        {
            AudioManager.Instance.PlayOneShot(path, gameObject);
        }

        /// <summary>
        /// Runs on every peer; on the requesting peer it also clears the in-flight flag set by
        /// SynchronizeSpriteFlip.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void SynchronizeSpriteFlipRpc(bool flip)
        {
            _spriteRenderer.flipX = flip;
            _isSpriteRendererSynchronizing = false;
        }

        private void OnHealthPointChanged(int previousHealthPoint, int currentHealthPoint)
        {
            _healthPointBar.SetHealthPoint(currentHealthPoint);
        }

        /// <summary>
        /// Pushes the body away from the attack position for 0.1 seconds, then restores the
        /// velocity read before the push. For example, an attack at (0,0,0) on a monster at (2,0,0)
        /// with Knockback 5 gives velocity (5,0,0).
        /// </summary>
        private IEnumerator AddKnockBack(AttackData attackData)
        {
            var previousVelocity = NetworkRigidbody.GetLinearVelocity();
            var force = (transform.position - attackData.Position).normalized * attackData.Knockback;
            NetworkRigidbody.SetLinearVelocity(force);
            yield return new WaitForSeconds(0.1f);
            NetworkRigidbody.SetLinearVelocity(previousVelocity);
        }
    }
}
