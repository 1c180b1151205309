/*
 * Provides the shared networked behaviour of a summoned unit: stats taken from a serialized
 * profile and kept in owner-writable network variables, a single action slot switched by priority,
 * movement through the networked rigidbody, hit feedback and death handling. Awake resolves
 * components, builds the network variables and registers the subclass's actions. OnNetworkSpawn
 * then hooks health changes so each peer updates the health bar and flashes the sprite on damage,
 * while the owner also reacts to health reaching zero. Damage enters through OnAttackDataReceived
 * on the owner, which lowers health and may switch to the HIT action, and DEATH is forced through
 * InterruptUpdateAction. Sprite facing and hit sounds are pushed to all peers by RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Entity.Actions;
using Obriren.Entity.Animation;
using Obriren.Entity.Champions;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using WebSocketSharp;

namespace Obriren.Entity.Summon
{
    /// <summary>
    /// NetworkRigidbody is required because every movement helper below sets velocity through it.
    /// </summary>
    [RequireComponent(typeof(NetworkRigidbody))]
    public abstract class BaseSummon : BehavioralNetworkEntityBehaviour
    {
        /// <summary>
        /// Source of the starting stats; Awake reads it, so it must be assigned before the
        /// component wakes.
        /// </summary>
        [SerializeField]
        private SummonProfile _profile;

        // Entity States
        private NetworkVariable<int> _healthPoint;
        private NetworkVariable<float> _moveSpeed;
        private NetworkVariable<float> _attackPoint;
        private NetworkVariable<float> _attackCooldown;

        // Entity Components
        private NetworkRigidbody _networkRigidbody;
        private Rigidbody _rigidbody;

        private CapsuleCollider _collider;
        private EntitySelector _entitySelector;
        private NetworkAnimationSynchronizer _animationSynchronizer;

        // Entity Actions
        private ISummonAction _action;

        // Entity Sprite
        private SpriteRenderer _spriteRenderer;
        /// <summary>
        /// Set while a flip RPC is pending and cleared when that RPC runs here; flip requests made
        /// in between are dropped.
        /// </summary>
        private bool _isSpriteRendererSynchronizing;

        // Entity UI
        private HealthPointBar _healthPointBar;

        /// <summary>
        /// Shader property id looked up once and reused by every HitEffect run on the sprite
        /// material.
        /// </summary>
        private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
        /// <summary>
        /// Handle of the running flash, kept so a new hit can stop it and restart the effect
        /// instead of overlapping two flashes.
        /// </summary>
        private Coroutine _hitEffectCoroutine;

        private BaseChampion _owner;

        protected AttackTargets _attackTargets = AttackTargets.Monster;

        /// <summary>
        /// The network variables are built here rather than in field initializers so their initial
        /// values come from the serialized profile.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            this._networkRigidbody = GetComponent<NetworkRigidbody>();
            this._rigidbody = GetComponent<Rigidbody>();

            this._collider = GetComponent<CapsuleCollider>();
            this._entitySelector = GetComponent<EntitySelector>();
            this._animationSynchronizer = GetComponentInChildren<NetworkAnimationSynchronizer>();
            this._spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            this._healthPointBar = GetComponentInChildren<HealthPointBar>();

            // Each stat starts at its profile value; every peer can read it, only the owner can
            // write it.
            this._healthPoint =
                new NetworkVariable<int>(this._profile.HealthPoint, NetworkVariableReadPermission.Everyone,
                    NetworkVariableWritePermission.Owner);

            this._moveSpeed = new NetworkVariable<float>(this._profile.MoveSpeed, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Owner);

            this._attackPoint = new NetworkVariable<float>(this._profile.AttackPoint,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

            this._attackCooldown = new NetworkVariable<float>(this._profile.AttackCooldown,
                NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

            // 액션 초기화
            foreach (var action in this.GetSummonActions())
            {
                // Registers each action the subclass supplies so GetAction can find it by name
                // later, as done for HIT and DEATH below.
                EntityActionManager.AddAction(action);
            }

            // 필요한 스크립트 초기화
            _collider.radius = _entitySelector.Radius;
            // Max and current both come from the initial network value, so the bar starts full.
            _healthPointBar.SetMaxHealth(this._healthPoint.Value);

            // 체력바 초기화
            _healthPointBar.SetHealthPoint(this._healthPoint.Value);
        }

        /// <summary>
        /// Both branches subscribe a hit-flash handler and the health-bar update; only the owner's
        /// handler also starts death handling.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // 클라이언트가 소유하지 않은 소환수가 호출
            if (!this.IsOwner)
            {
                _healthPoint.OnValueChanged += (previous, current) =>
                {
                    // A negative difference means damage, e.g. 10 to 7 gives -3 and flashes;
                    // healing does not flash.
                    int changes = current - previous;

                    if (changes < 0)
                    {
                        // Stopping the old flash first makes rapid hits restart the effect, so two
                        // flashes never write to the material at once.
                        if (_hitEffectCoroutine != null)
                        {
                            StopCoroutine(_hitEffectCoroutine);
                        }

                        _hitEffectCoroutine = StartCoroutine(HitEffect());
                    }
                };

                this.OnHealthPointChange += this.OnHealthPointChanged;
            }
            else
            {
                // 클라이언트가 소유한 소환수가 호출
                _healthPoint.OnValueChanged += (previous, current) =>
                {
                    int changes = current - previous;

                    // Any change that leaves health at zero or below calls OnKilled, which itself
                    // ignores repeats once DEATH is running.
                    if (current <= 0)
                    {
                        OnKilled();
                    }

                    if (changes < 0)
                    {
                        if (_hitEffectCoroutine != null)
                        {
                            StopCoroutine(_hitEffectCoroutine);
                        }

                        _hitEffectCoroutine = StartCoroutine(HitEffect());
                    }
                };

                Debug.LogFormat("{0} spawned IsServer: {1}, IsOwner: {2}", this.gameObject.name, IsServer,
                    IsOwner);

                this.OnHealthPointChange += this.OnHealthPointChanged;
            }
        }

        /// <summary>
        /// Flashes by setting the amount to 0, then 0.4 after one interval, then back to 0 after
        /// another; with the default 0.1 s the effect lasts about 0.2 s.
        /// </summary>
        private IEnumerator HitEffect(float duration = 0.1f)
        {
            Material material = this.SpriteRenderer.material;
            material.SetFloat(FlashAmount, 0f);
            yield return new WaitForSeconds(duration);
            material.SetFloat(FlashAmount, 0.4f);
            yield return new WaitForSeconds(duration);
            material.SetFloat(FlashAmount, 0f);

            // Cleared so the next hit sees no flash to stop.
            this._hitEffectCoroutine = null;
        }

        /// <summary>
        /// Hides the selector and health bar and detaches the health-bar update added in
        /// OnNetworkSpawn.
        /// </summary>
        public override void Despawn()
        {
            this._entitySelector.Disable();
            this._healthPointBar.Disable();
            this.OnHealthPointChange -= this.OnHealthPointChanged;
        }

        private void OnHealthPointChanged(int previousHealthPoint, int currentHealthPoint)
        {
            this._healthPointBar.SetHealthPoint(currentHealthPoint);
        }

        /// <summary>
        /// Returns early if DEATH is already the current action with health at or below zero, so
        /// further damage does not restart it; otherwise DEATH replaces any action regardless of
        /// priority.
        /// </summary>
        protected virtual void OnKilled()
        {
            if (this._healthPoint.Value <= 0 && this.CurrentAction.Name == "DEATH")
            {
                return;
            }

            this.InterruptUpdateAction(this.GetAction("DEATH"));
        }

        /// <summary>
        /// Stops the coroutine of every registered summon action, not only the current one; _action
        /// itself keeps pointing at its last value.
        /// </summary>
        protected void StopAllActionCoroutines()
        {
            foreach (var action in EntityActionManager.Actions)
            {
                if (action is ISummonAction summonAction)
                {
                    summonAction.Finish();
                }
            }
        }

        #region Getter/Setter

        public SummonProfile Profile => this._profile;
        public NetworkRigidbody NetworkRigidbody => this._networkRigidbody;
        public Rigidbody Rigidbody => this._rigidbody;

        public NetworkAnimationSynchronizer AnimationSynchronizer => this._animationSynchronizer;
        public SpriteRenderer SpriteRenderer => this._spriteRenderer;

        public BaseChampion Owner
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._owner;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this._owner = value;
        }

        /// <summary>
        /// Writes go through the network variable, so they are bound by its owner-only write
        /// permission and raise OnHealthPointChange.
        /// </summary>
        public int HealthPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._healthPoint.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this._healthPoint.Value = value;
        }

        public float MoveSpeed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._moveSpeed.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this._moveSpeed.Value = value;
        }

        public float AttackPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._attackPoint.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this._attackPoint.Value = value;
        }

        public float AttackCooldown
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._attackCooldown.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this._attackCooldown.Value = value;
        }

        /// <summary>
        /// Subscribers attach directly to the network variable's callback and receive the previous
        /// and current values of each change.
        /// </summary>
        public event NetworkVariable<int>.OnValueChangedDelegate OnHealthPointChange
        {
            add => this._healthPoint.OnValueChanged += value;
            remove => this._healthPoint.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnMoveSpeedChange
        {
            add => this._moveSpeed.OnValueChanged += value;
            remove => this._moveSpeed.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnAttackPointChange
        {
            add => this._attackPoint.OnValueChanged += value;
            remove => this._attackPoint.OnValueChanged -= value;
        }

        public event NetworkVariable<float>.OnValueChangedDelegate OnAttackCooldownChange
        {
            add => this._attackCooldown.OnValueChanged += value;
            remove => this._attackCooldown.OnValueChanged -= value;
        }

        public ISummonAction CurrentAction => _action;
        /// <summary>
        /// A null lookup stays null, which OnAttackDataReceived checks for HIT; a non-null action
        /// that is not an ISummonAction makes the cast throw InvalidCastException.
        /// </summary>
        public ISummonAction GetAction(string actionName) => (ISummonAction)EntityActionManager.GetAction(actionName);

        public Action OnDespawned;
        /// <summary>
        /// Given a movement direction, returns the flipX value the sprite should take to face it;
        /// the move helpers and GetForwardVector rely on this.
        /// </summary>
        public abstract bool RotateSpriteForward(Vector3 vector);
        protected abstract IEnumerable<ISummonAction> GetSummonActions();

        /// <summary>
        /// Sends a flip to all peers only when it differs from the local flipX and no earlier flip
        /// is still pending.
        /// </summary>
        public void SynchronizeSpriteFlip(bool flip)
        {
            if (this._isSpriteRendererSynchronizing)
            {
                return;
            }

            bool current = this._spriteRenderer.flipX;

            if (flip == current)
            {
                return;
            }

            // Raised before sending; SynchronizeSpriteFlipRpc clears it, and it also runs on this
            // peer because it targets everyone.
            this._isSpriteRendererSynchronizing = true;
            this.SynchronizeSpriteFlipRpc(flip);
        }

        /// <summary>
        /// Replaces the current action unless it is still running with a strictly higher priority;
        /// equal priority replaces. E.g. a running action of priority 5 rejects a HIT of priority
        /// 3, but once it finishes the HIT goes through. Only the server or owner may change
        /// actions.
        /// </summary>
        public bool SafeUpdateAction(ISummonAction action)
        {
            if (!(IsServer || IsOwner))
            {
                Debug.Log("Invalid permission to update action");
                return false;
            }

            if (this._action is { IsFinished: false })
            {
                int currentActionPriority = _action.Priority;
                int nextActionPriority = action.Priority;

                if (currentActionPriority > nextActionPriority)
                {
                    return false;
                }
            }

            // The old action's coroutine is stopped before the new one starts, so this slot never
            // runs two actions at once.
            if (_action != null)
            {
                _action.Finish();
            }

            this._action = action;
            this._action.Prepare();

            return true;
        }

        /// <summary>
        /// Same as SafeUpdateAction without the priority check, which is how DEATH is forced.
        /// </summary>
        public bool InterruptUpdateAction(ISummonAction action)
        {
            if (!(IsServer || IsOwner))
            {
                Debug.Log("Invalid permission to update action");
                return false;
            }

            if (this._action != null)
            {
                _action.Finish();
            }

            this._action = action;
            this._action.Prepare();

            return true;
        }

        /// <summary>
        /// MoveAsync normalizes the vector and applies MoveSpeed again, so the final speed is
        /// MoveSpeed: with MoveSpeed 3 facing left, (-3,0,0) becomes (-1,0,0) and the velocity is
        /// (-3,0,0).
        /// </summary>
        public IEnumerator MoveForwardAsync(float durationSeconds)
        {
            Vector3 direction = GetForwardVector() * MoveSpeed;
            yield return MoveAsync(direction, durationSeconds);
        }

        /// <summary>
        /// Moves at MoveSpeed along the direction for durationSeconds, then stops; a zero vector
        /// normalizes to zero and the summon stays put.
        /// </summary>
        public IEnumerator MoveAsync(Vector3 direction, float durationSeconds)
        {
            if (!Mathf.Approximately(direction.sqrMagnitude, 1f))
            {
                direction = direction.normalized;
            }

            // Facing is updated only for horizontal motion, so a purely vertical move keeps the
            // current flip.
            if (direction.x != 0.0f)
            {
                SynchronizeSpriteFlip(RotateSpriteForward(direction));
            }

            this.NetworkRigidbody.SetLinearVelocity(direction * MoveSpeed);
            yield return new WaitForSeconds(durationSeconds);
            this.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
        }

        public IEnumerator MovePositionAsync(Vector3 position)
        {
            Transform summonTransform = transform;
            Vector3 direction = (position - summonTransform.position).normalized * MoveSpeed;

            if (direction.x != 0f)
            {
                SynchronizeSpriteFlip(RotateSpriteForward(direction));
            }

            this.NetworkRigidbody.SetLinearVelocity(direction);

            // Velocity is set once toward the target; this loop only polls each physics step until
            // the summon is within 0.3 units, then stops it.
            while (Mathf.Abs(Vector3.Distance(summonTransform.position, position)) > 0.3f)
            {
                yield return new WaitForFixedUpdate();
            }

            this.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
        }

        /// <summary>
        /// Returns the world direction the sprite faces: if the flip for facing left differs from
        /// the current flipX, the sprite faces right. E.g. RotateSpriteForward(left) true with
        /// flipX false gives right.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected Vector3 GetForwardVector()
        {
            Vector3 direction = Vector3.left;

            if (this.RotateSpriteForward(direction) != this._spriteRenderer.flipX)
            {
                direction = Vector3.right;
            }

            return direction;
        }

        #endregion

        #region Attack Event

        /// <summary>
        /// Only the owner applies damage, and not while DEATH is playing.
        /// </summary>
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            if (!this.IsOwner || CurrentAction.Name == "DEATH")
            {
                return;
            }

            // Attacks whose entity id equals the owning champion's network object id are ignored.
            if (attackData.EntityId == this.Owner.NetworkObjectId)
            {
                return;
            }

            // 공격 대상이 아닌경우
            if ((this.Owner.HitTargets & attackData.Targets) == 0)
            {
                // The owner's HitTargets and the attack's Targets are bit flags; no shared bit
                // means the attack does not apply here.
                return;
            }

            // 히트 애니메이션 실행
            var action = this.GetAction("HIT");

            // HIT goes through SafeUpdateAction, so a running higher-priority action keeps playing
            // while the damage below is still applied.
            if (action != null)
            {
                Debug.Log("Hit animation");
                this.SafeUpdateAction(action);
            }

            // 타격 효과음 전달
            if (!attackData.HitEffectSoundPath.IsNullOrEmpty())
            {
                // Played on every peer through the RPC; null or empty paths are skipped.
                SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
            }

            // Damage is rounded up before subtracting, e.g. 2.1 removes 3 health; the write then
            // fires the health handlers, which flash and may call OnKilled.
            Debug.LogFormat("소환수 {0} received attack data: {1}", this.gameObject.name, attackData.Damage);
            // 공격 처리
            _healthPoint.Value -= (int)Mathf.Ceil(attackData.Damage);
        }

        /// <summary>
        /// Sent to every peer including the caller; does nothing when the network manager is
        /// missing or not listening.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        protected void SynchronizeHitEffectSoundRpc(string path)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening)
            {
                return;
            }

            Debug.Log("사운드 path" + path);
            AudioManager.Instance.PlayOneShot(path, gameObject);
        }

        #endregion

        #region RPC

        /// <summary>
        /// Applies the flip on every peer and releases the pending-flip guard on the peer that
        /// requested it.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void SynchronizeSpriteFlipRpc(bool flip)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening)
            {
                return;
            }

            this._spriteRenderer.flipX = flip;
            this._isSpriteRendererSynchronizing = false;
        }

        #endregion

        public List<string> GetAttackTargets()
        {
            List<string> attackTargets = new();

            attackTargets.Add("Monster");
            attackTargets.Add("Player");

            return attackTargets;
        }
    }
}
