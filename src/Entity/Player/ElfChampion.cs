/*
 * Drives one networked player champion. The owning client reads input and queues a requested
 * state, and each physics step runs the matching nested action, which changes the replicated
 * state, plays an animation through the synchronizer and sends attack data over RPC. Input
 * callbacks and Update only call SetNextState; FixedUpdate moves the rigidbody and then hands the
 * queued state to ExecuteState. Incoming attacks are resolved on the owner through guard,
 * invincibility, damage reduction and shields before health drops. Zero health starts a stun
 * countdown that ends in death unless another player holds interact long enough to send a revive
 * RPC. Madness, health and shield variables feed the HUD, nickname colour and music on every peer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using FMODUnity;
using Obriren.Entity.Actions;
using Obriren.Entity.Animation;
using Obriren.Entity.Champions;
using Obriren.Network;
using Obriren.Network.RPC;
using Obriren.UI;
using Obriren.Utility;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using Obriren.Entity.Items;

namespace Obriren.Entity.Player
{
    /// <summary>
    /// Requires a NetworkRigidbody, which Awake fetches and asserts. IInteraction lets another
    /// player's champion treat this one as a revive target while it is stunned, and IShieldable
    /// covers the shield methods further down.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkRigidbody))]
    public class ElfChampion : BaseChampion, IInteraction, IShieldable
    {
        /// <summary>
        /// Class-level controller that is only stopped in OnNetworkDespawn; each skill action
        /// builds its own controller for its own cooldown.
        /// </summary>
        private readonly TimeoutController _timeoutController = new TimeoutController();

        /// <summary>
        /// Upper bound of the basic-attack combo. The step cycles 1 to 4, and each step picks an
        /// attack clip and an index into BasicAttackAction's per-hit arrays.
        /// </summary>
        private readonly int _maxAttackStack = 4;

        #region Network Variables

        /// <summary>
        /// Replicated state that every peer reads but only the owning client writes, so every state
        /// transition happens in owner code paths; the server watches it to raise the stun event.
        /// </summary>
        [SerializeField] private NetworkVariable<ElfChampionState> _currentState
            = new NetworkVariable<ElfChampionState>(ElfChampionState.Idle, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// State queued for the next physics step. SetNextState only overwrites it with a candidate
        /// whose enum value is not lower, so the enum order works as a priority, and
        /// TryExecuteNextState resets it to Idle after running it.
        /// </summary>
        [SerializeField] private NetworkVariable<ElfChampionState> _nextState
            = new NetworkVariable<ElfChampionState>(ElfChampionState.Idle, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        #endregion

        #region Skill Cooldowns

        /// <summary>
        /// Durations in seconds. The shift, guard, ultimate and dash values are handed to each
        /// action's TimeoutController when that action starts.
        /// </summary>
        [Header("스킬 쿨타임")]
        [SerializeField] protected float _shiftCooldown = 3f;
        [SerializeField] protected float _basicAttackCooldown = 0.1f;
        [SerializeField] protected float _mouseRCooldown = 4f;
        [SerializeField] protected float _ultimateCooldown = 30f;
        [SerializeField] protected float _dashCooldown = 0.5f;
        /// <summary>
        /// _stunduration is how long a stunned champion waits before StunTimer calls Die;
        /// _reviveDuration is how long a reviver must hold interact for the gauge to fill.
        /// </summary>
        [SerializeField] protected float _stunduration = 20f;
        [SerializeField] protected float _reviveDuration = 4f;

        #endregion

        /// <summary>
        /// Active shields in creation order. Incoming damage drains them front to back, and
        /// _shieldPoint mirrors their sum to the other peers.
        /// </summary>
        private List<Shield> _shields = new List<Shield>();
        private NetworkRigidbody _rigidbody;

        private PlayerNetworkAnimationSynchronizer _animationSynchronizer;
        private Awaitable _currentAnimationAwaiter;
        private Mouse _mouse;
        private Keyboard _keyboard;

        /// <summary>
        /// _inputVector is the current velocity (normalised input times move speed) that
        /// HandleMovement applies. _lastInputVector keeps the last non-zero velocity so a dash from
        /// standstill still has a direction. _input is the raw vector from OnMove.
        /// </summary>
        private Vector2 _inputVector;
        private Vector2 _lastInputVector;
        private Vector2 _input;
        /// <summary>
        /// _ultimateVector is the snapped eight-way aim taken in HandleUltimate; _moveFrontVector
        /// is the unit direction to the mouse taken in HandleAttackFlip and used by MoveFront.
        /// </summary>
        private Vector3 _ultimateVector;
        private Vector3 _moveFrontVector;

        /// <summary>
        /// Position in the basic-attack combo, 0 when no combo is running. Other actions reset it
        /// to 0 so the next basic attack starts at the first clip.
        /// </summary>
        private int _attackStack;

        [SerializeField] private PayerCanvas _playerCanvas;
        protected UiInGameScene _hud;
        /// <summary>
        /// True while the walk animation is active. HandleMove uses it to fire IDLE or WALK
        /// triggers only when it changes, and HandleMovement zeroes the velocity whenever it is
        /// false.
        /// </summary>
        protected bool _isWalking;

        /// <summary>
        /// Gate for queued states. None blocks TryExecuteNextState entirely, AnyMove also allows
        /// basic attacks and Idle/Walk handling, and any other value lets only the skill states
        /// through. BasicAttack sets None when it starts.
        /// </summary>
        [SerializeField] protected SkillInterruptType _skillInterruptType = SkillInterruptType.AnyMove;
        /// <summary>
        /// Interactables currently overlapping this champion, sorted so the highest
        /// InteractionPriority comes first. Only that first one shows its prompt and receives
        /// Interact input.
        /// </summary>
        private List<IInteraction> _interactions = new();

        private Coroutine _stunCoroutine;
        private PlayerItemInteraction _itemInteraction;

        /// <summary>
        /// Effect names picked at random by GetEffect: one slash and one blood name for each attack
        /// data.
        /// </summary>
        private static readonly string[] SlashAnimations = { "Slash1", "Slash2", "Slash3", "Slash4" };
        private static readonly string[] BloodAnimations = { "Blood1", "Blood2", "Blood3" };

        private Coroutine _reviveCoroutine;

        public int AttackStack
        {
            get => _attackStack;
            set => _attackStack = value;
        }

        /// <summary>
        /// Another champion may interact with this one only while it is stunned, which is the
        /// revive window.
        /// </summary>
        public bool CanInteract => CurrentState == ElfChampionState.Stun;

        /// <summary>
        /// Ranks a stunned champion above any interactable with a lower priority in
        /// SortInteractionAction's descending sort.
        /// </summary>
        public int InteractionPriority => 999;

        /// <summary>
        /// Runs on every peer. The owner binds input and shows its own character panel, while other
        /// peers register a party HP bar at full. The variable callbacks are subscribed on all
        /// peers so each keeps its HUD and visuals in step with the replicated values.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Started without await, so the spawn setup below continues while the message round
            // trip runs.
            AfterNetworkSpawnAsync();

            Debug.LogFormat("Client {0} spawned", NetworkObject.OwnerClientId);
            Debug.LogFormat("Client {0}, IsOwner: {1}, IsServer {2}, HasAuthority: {3}", NetworkObject.OwnerClientId, IsOwner, IsServer, HasAuthority);

            // The pattern match leaves _hud null when the active scene UI is not the in-game
            // scene, and every HUD call below uses ?. for that case.
            if (UiManager.Instance?.SceneUI is UiInGameScene ui)
            {
                _hud = ui;
            }

            // Client Side : Initialize Input Actions & Bind delegate functions
            if (IsOwner)
            {
                _hud?.UpdateCharacterUi(Character.WhitePlayer);
                BindInputActions();
            }
            else
            {
                if (SessionConnector.Instance != null)
                    _hud?.AddOrUpdatePartyPlayerHpBar(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId), 1f);
            }

            _healthPoint.OnValueChanged += UpdateHpBar;
            _shieldPoint.OnValueChanged += UpdateHpBar;
            _madnessPoint.OnValueChanged += OnMadnessPointChanged;
            _currentState.OnValueChanged += OnCurrentStateChanged;

            if (SessionConnector.Instance != null)
                SetNickname(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId));
        }

        /// <summary>
        /// Cancels the class-level timeout if it is still counting down.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            _timeoutController.StopTimeout();
        }

        /// <summary>
        /// Planar velocity packed into a Vector2 as (x, z). EntityMoveAction writes it, and
        /// HandleMovement turns it into rigidbody velocity.
        /// </summary>
        public Vector2 LinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _inputVector;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _inputVector = value;
        }

        public Vector2 LastLinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _lastInputVector;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _lastInputVector = value;
        }


        /// <summary>
        /// Writes only take effect on the owner, because of the variable's write permission.
        /// </summary>
        public ElfChampionState CurrentState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _currentState.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _currentState.Value = value;
        }

        public ElfChampionState NextState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _nextState.Value;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _nextState.Value = value;
        }

        /// <summary>
        /// Caches device and component references. The sprite renderer, rigidbody and animation
        /// synchronizer are asserted present; PlayerItemInteraction is optional and is null-checked
        /// wherever it is used.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _mouse = Mouse.current;
            _keyboard = Keyboard.current;

            _spriteRenderer = GetComponentInChildren<SpriteRenderer>().AssertNotNull();
            _rigidbody = GetComponent<NetworkRigidbody>().AssertNotNull();
            _animationSynchronizer = GetComponent<PlayerNetworkAnimationSynchronizer>().AssertNotNull();
            _itemInteraction = GetComponent<PlayerItemInteraction>();
        }

        /// <summary>
        /// Owner-only per-frame step that recomputes velocity from input through the Move action
        /// and then queues Idle or Walk. A stunned champion returns early unless death is queued,
        /// and a dead one always returns, so no input-driven state is queued while down.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Update()
        {
            if (!IsSpawned || !IsOwner)
                return;

            if ((CurrentState == ElfChampionState.Stun && NextState != ElfChampionState.Dead) ||
                CurrentState == ElfChampionState.Dead)
            {
                return;
            }

            // When control is taken away mid-walk, input is cleared and Idle is queued so the walk
            // animation and velocity stop; otherwise nothing is queued.
            if (!_canControl)
            {
                if (CurrentState == ElfChampionState.Walk || _isWalking)
                {
                    _inputVector = Vector2.zero;
                    _input = Vector2.zero;
                    SetNextState(ElfChampionState.Idle);
                }
                return;
            }

            // The changed-velocity result is ignored. The call matters for its side effect of
            // refreshing LinearVelocity from _input.
            EntityActionManager.GetAction("Move").TryExecute();

            // Every skill action disables Move for the length of its animation, so no Idle or Walk
            // request competes with a running skill.
            if (EntityActionManager.GetAction("Move").Enabled == false)
                return;

            if (_inputVector == Vector2.zero)
            {
                SetNextState(ElfChampionState.Idle);
            }
            else
            {
                SetNextState(ElfChampionState.Walk);
            }
        }

        /// <summary>
        /// Physics step for the owner, behind the same down-state guard as Update. Velocity is
        /// applied before the queued state runs, so a skill that clears _isWalking this step
        /// affects velocity only on the next step.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void FixedUpdate()
        {
            if (!IsSpawned || !IsOwner)
                return;

            if ((CurrentState == ElfChampionState.Stun && NextState != ElfChampionState.Dead) ||
                CurrentState == ElfChampionState.Dead)
            {
                return;
            }

            HandleMovement();
            TryExecuteNextState();
        }

        /// <summary>
        /// Creates a communicator scoped to this method, sends one message with the two given
        /// arguments and logs once the await completes. The using declaration disposes the
        /// communicator when the method ends.
        /// </summary>
        private async Awaitable AfterNetworkSpawnAsync()
        {
            using var communicator = RpcCommunicator<int>.Create();
            await communicator.SendMessage(1000, 10000);
            Debug.LogFormat("All the clients have sent pong");
        }

        #region EVENT HANDLERS - Registered to Animation Event

        /// <summary>
        /// Sets rigidbody velocity from LinearVelocity after probing the position one fixed step
        /// ahead. For example, speed 5 with a 0.02 s step probes 0.1 units ahead, and an unwalkable
        /// probe stops the body instead of letting physics slide it. Velocity is zeroed whenever
        /// the champion is not walking or not controllable.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void HandleMovement()
        {
            if (IsOwner == false)
                return;

            if (_isWalking == false || _canControl == false)
            {
                _rigidbody.Rigidbody.linearVelocity = Vector3.zero;
                return;
            }

            // 1) Convert 2D input (x,y) into a 3D velocity in XZ‐plane
            Vector3 input = new Vector3(_inputVector.x, 0f, _inputVector.y);

            // 2) Compute the displacement this frame:
            Vector3 displacement = input * Time.fixedDeltaTime; // x * fixedDeltaTime

            // 3) 이동 시뮬레이션: n+1 위치 예측
            Vector3 nextPosition = _rigidbody.Rigidbody.position + displacement;

            // 4) walkable 여부 체크
            if (IsWalkableXZ(nextPosition))
            {
                _rigidbody.Rigidbody.linearVelocity = input; // 속도 설정
            }
            else
            {
                _rigidbody.Rigidbody.linearVelocity = Vector3.zero; // 이동 불가능하면 정지
            }

            // Faces the sprite along horizontal input only; pure vertical input keeps the last
            // facing.
            if (_inputVector.x != 0f && _isWalking)
            {
                SynchronizeSpriteFlip(_inputVector.x < 0f);
            }
        }

        /// <summary>
        /// Skill handlers first face the sprite toward the mouse and store the aim, so the attack
        /// data built inside the action uses the new facing.
        /// </summary>
        private void HandleBasicAttack()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("BasicAttack").TryExecute())
            {
                Debug.Log("Cannot execute BasicAttack action");
            }
        }

        private void HandleMouseR()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("MouseR").TryExecute())
            {
                Debug.Log("Cannot execute MouseR action");
            }
        }

        private void HandleShift()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("Shift").TryExecute())
            {
                Debug.Log("Cannot execute Shift action");
            }
        }

        /// <summary>
        /// The aim is snapped before TryExecute because UltimateAction reads _ultimateVector both
        /// for the attack area and for the directional animation tag.
        /// </summary>
        private void HandleUltimate()
        {
            HandleAttackFlip();
            var viewTarget = GetMouseWorldPosition() - transform.position;
            _ultimateVector = SnapTo8Direction(viewTarget.normalized);

            if (!EntityActionManager.GetAction("Ultimate").TryExecute())
            {
                Debug.Log("Cannot execute Ultimate action");
            }
        }

        /// <summary>
        /// A dash faces along movement rather than the mouse; DashMovement later reads
        /// LastLinearVelocity for the direction.
        /// </summary>
        private void HandleDash()
        {
            if (_inputVector.x != 0f)
            {
                SynchronizeSpriteFlip(_inputVector.x < 0f);
            }

            // and last linear velocity is used to determine the direction of the dash
            if (!EntityActionManager.GetAction("Dash").TryExecute())
            {
                Debug.Log("Cannot execute Dash action");
            }
        }

        private void HandleCounter()
        {
            HandleAttackFlip();

            if (!EntityActionManager.GetAction("Counter").TryExecute())
            {
                Debug.Log("Cannot execute Counter action");
            }
        }

        private void HandleParry()
        {
            HandleAttackFlip();

            if (!EntityActionManager.GetAction("Parry").TryExecute())
            {
                Debug.Log("Cannot execute Parry action");
            }
        }

        /// <summary>
        /// Handlers for states that ExecuteState can reach without a key press; they do not change
        /// facing.
        /// </summary>
        private void HandleHit()
        {
            if (!EntityActionManager.GetAction("Hit").TryExecute())
            {
                Debug.Log("Cannot execute Hit action");
            }
        }

        private void HandleStun()
        {
            if (!EntityActionManager.GetAction("Stun").TryExecute())
            {
                Debug.Log("Cannot execute Stun action");
            }
        }

        private void HandleDead()
        {
            if (!EntityActionManager.GetAction("Dead").TryExecute())
            {
                Debug.Log("Cannot execute Dead action");
            }
        }

        /// <summary>
        /// Applies Idle or Walk to the animator and the replicated state. With no input it acts
        /// only when the animator is already in idle or WALK, so a finishing skill clip is not cut
        /// short. With input, a queued Idle is ignored. Triggers fire only when _isWalking changes,
        /// and MoveX/MoveY always receive the current velocity.
        /// </summary>
        private void HandleMove(ElfChampionState state)
        {
            if (_inputVector == Vector2.zero)
            {
                if (!_animationSynchronizer.IsInState("idle") &&
                    !_animationSynchronizer.IsInState("WALK"))
                {
                    return;
                }

                if (_isWalking)
                {
                    _animationSynchronizer.ResetTrigger("WALK");
                    _animationSynchronizer.SetTrigger("IDLE");
                    _isWalking = false;
                }

                CurrentState = ElfChampionState.Idle;
            }
            else
            {
                if (state == ElfChampionState.Idle)
                    return;

                if (!_isWalking)
                {
                    _animationSynchronizer.ResetTrigger("IDLE");
                    _animationSynchronizer.SetTrigger("WALK");
                    _isWalking = true;
                }

                CurrentState = ElfChampionState.Walk;
            }

            _animationSynchronizer.SetFloat("MoveX", _inputVector.x);
            _animationSynchronizer.SetFloat("MoveY", _inputVector.y);
        }

        /// <summary>
        /// Faces left when the mouse ground point is left of the champion, and stores the
        /// normalised direction to that point for MoveFront. If the ray misses the plane, the point
        /// is the world origin, so the direction points there.
        /// </summary>
        private void HandleAttackFlip()
        {
            var leftDir = GetMouseWorldPosition().x < transform.position.x;
            SynchronizeSpriteFlip(leftDir);
            _moveFrontVector = (GetMouseWorldPosition() - transform.position).normalized;
        }

        /// <summary>
        /// Intersects the camera ray through the cursor with a horizontal plane at the champion's
        /// height and returns the hit with y pinned to that height. A ray parallel to the plane or
        /// pointing away from it returns Vector3.zero.
        /// </summary>
        private Vector3 GetMouseWorldPosition()
        {
            Ray ray = Camera.main.ScreenPointToRay(_mouse.position.ReadValue());

            // 월드 XZ 평면 (y = 캐릭터 위치 y좌표)
            Plane groundPlane = new Plane(Vector3.up, new Vector3(0, transform.position.y, 0));

            if (groundPlane.Raycast(ray, out float distance))
            {
                Vector3 hitPoint = ray.GetPoint(distance);
                return new Vector3(hitPoint.x, transform.position.y, hitPoint.z);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Maps an aim onto one of eight XZ directions; the result is diagonal when each axis
        /// exceeds half of the other. (0.8, 0, 0.6) passes 0.8 &gt; 0.3 and 0.6 &gt; 0.4, giving
        /// (1, 0, 1) normalised to about (0.71, 0, 0.71). (0.9, 0, 0.3) fails 0.3 &gt; 0.45 and
        /// returns (1, 0, 0). A zero vector falls to the last branch and, since Mathf.Sign(0) is 1,
        /// returns (0, 0, 1).
        /// </summary>
        private Vector3 SnapTo8Direction(Vector3 dir)
        {
            dir.y = 0;
            float absX = Mathf.Abs(dir.x);
            float absZ = Mathf.Abs(dir.z);

            // 대각선 (absX와 absZ가 거의 같을 때만)
            if (absX > absZ * 0.5f && absZ > absX * 0.5f)
            {
                return new Vector3(Mathf.Sign(dir.x), 0, Mathf.Sign(dir.z)).normalized; // 좌우상하 중 두 개가 1이고 나머지는 0인 방향
            }
            // 가로 방향 (absX가 더 클 때)
            else if (absX > absZ)
            {
                return new Vector3(Mathf.Sign(dir.x), 0, 0);
            }
            // 세로 방향 (absZ가 더 클 때)
            else
            {
                return new Vector3(0, 0, Mathf.Sign(dir.z));
            }
        }

        /// <summary>
        /// Sent to every peer so the hit sound plays on each client at this object. It is skipped
        /// when the network manager is missing or not listening.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        protected void SynchronizeHitEffectSoundRpc(string path)
        {
            if (NetworkManager == null || NetworkManager.IsListening == false)
                return;

            Debug.Log("사운드 path" + path);
            AudioManager.Instance.PlayOneShot(path, gameObject);
        }

        /// <summary>
        /// Registration list for EntityActionManager. The names each action passes to its base
        /// constructor are the keys GetAction uses throughout this class.
        /// </summary>
        protected override IEnumerable<IChampionAction> GetAvailableActions()
        {
            List<IChampionAction> actions = new List<IChampionAction>();
            actions.Add(new EntityMoveAction(this));
            actions.Add(new BasicAttackAction(this));
            actions.Add(new MouseRAction(this));
            actions.Add(new ShiftAction(this));
            actions.Add(new UltimateAction(this));
            actions.Add(new DashAction(this));
            actions.Add(new ParryAction(this));
            actions.Add(new CounterAction(this));
            actions.Add(new HitAction(this));
            actions.Add(new StunAction(this));
            actions.Add(new DeadAction(this));

            return actions;
        }

        /// <summary>
        /// Resolves an incoming attack on the owning client only, since only the owner may write
        /// health, shield and state. Order matters here. Self-hits, down states and non-matching
        /// targets are dropped first. A guard turns the hit into a parry with no damage, and
        /// invincibility drops it. Only after that are reduction, shields and health applied.
        /// </summary>
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // Owner Client 인 경우에만 실행
            if (IsOwner == false)
                return;

            // 자기 자신이 공격한 경우 무시
            if (attackData.EntityId == NetworkObjectId)
                return;

            // 기절 또는 사망 상태인 경우 무시
            if (CurrentState == ElfChampionState.Stun || CurrentState == ElfChampionState.Dead)
                return;

            Debug.Log($"OnAttackDataReceived  entityID : {attackData.EntityId}, ServerTime {attackData.ServerTime}");

            // 타겟이 아닌 경우 무시
            if ((this._hitTargets.Value & attackData.Targets) == 0)
                return;

            if (CurrentState == ElfChampionState.Guard)
            {
                HandleAttackFlip();

                // Parry Action을 실행한 후 Parry 상태로 넘어간다. (Animation Start)
                // 시작과 동시에 GuardState는 Parry 불가능 상태가 되므로 TryExecute 여러번 호출되는 일은 없음
                if (EntityActionManager.GetAction("Parry").TryExecute() == false)
                {
                    Debug.Log("Cannot execute Parry action");
                }
                return;
            }
            else if (_playerDamageState == PlayerDamageState.Invincible)
            {
                return;
            }

            // The sound RPC is sent only for hits that got past guard and invincibility.
            if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);

            Debug.LogFormat("{0} received attack data: {1}", gameObject.name, attackData.Damage);

            // 피해 감소 적용
            attackData.Damage *= reducedDamagePercent.Value;

            // 보호막
            for (int i = 0; i < _shields.Count && attackData.Damage > 0f; i++)
            {
                var shield = _shields[i];
                if (shield.Amount > attackData.Damage)
                {
                    shield.Amount -= attackData.Damage;
                    attackData.Damage = 0f;
                    break; // 보호막으로 모두 흡수 - 루프 종료
                }
                else
                {
                    attackData.Damage -= shield.Amount;
                    shield.Amount = 0f;
                    // 루프 계속 진행 - 남은 실드로 분산
                }
            }
            // 0 이하 실드 제거
            _shields.RemoveAll(s => s.Amount <= 0);

            // 실드 UI 수정
            _shieldPoint.Value = GetTotalShield();

            // 공격 데이터를 다 읽었다면 Hit 오버레이 Enable
            _hud?.HitOverlayActive();
            
            if (attackData.Damage > 0)
            {
                // Remaining damage is rounded up, so 10.2 costs 11 health. Reaching zero or below
                // starts the stun, and Stun ignores repeat calls while its timer runs.
                _healthPoint.Value -= Mathf.Ceil(attackData.Damage);

                if (_healthPoint.Value <= 0)
                {
                    Stun();
                    Debug.Log("Player Stunned");
                }
                else
                {
                    // The Hit reaction plays only when the damage state is Invulnerable; in other
                    // states the damage lands without interrupting the current action.
                    if (_playerDamageState == PlayerDamageState.Invulnerable)
                    {
                        var hitAction = EntityActionManager.GetAction("Hit");
                        hitAction?.TryExecute();
                    }
                }
            }
        }

        /// <summary>
        /// Queues a state for the next physics step. Skill states whose action is still cooling
        /// down are refused, and states with no mapped action (Counter, Parry, Hit, Stun, Dead)
        /// skip that check. The candidate then replaces NextState only if its enum value is at
        /// least as high, so a lower-ranked request in the same step cannot displace a higher one.
        /// </summary>
        private void SetNextState(ElfChampionState candidate)
        {
            if (candidate == ElfChampionState.Walk)
            {
                Debug.Log("SetNextState: Walk");
            }

            string actionName = candidate switch
            {
                ElfChampionState.BasicAttack => "BasicAttack",
                ElfChampionState.Guard => "MouseR",
                ElfChampionState.Shift => "Shift",
                ElfChampionState.Ultimate => "Ultimate",
                ElfChampionState.Dash => "Dash",
                ElfChampionState.Idle => "Move",
                ElfChampionState.Walk => "Move",
                _ => null
            };

            Debug.Log("actionName: " + actionName);

            if (actionName != null && EntityActionManager.GetAction(actionName) is IChampionAction action)
            {
                if (action.IsReady == false)
                {
                    Debug.Log("actionName: is not ready");
                    return;
                }
            }

            if (candidate >= NextState)
            {
                NextState = candidate;
                Debug.Log($"NextState set to {candidate}");
            }
        }


        /// <summary>
        /// With interrupt type None, the queue is left as is and runs on the first physics step
        /// after the type changes. Otherwise the queued state runs and the queue resets to Idle, so
        /// each request is consumed by one step.
        /// </summary>
        private void TryExecuteNextState()
        {
            if (_skillInterruptType == SkillInterruptType.None)
                return;

            ExecuteState(NextState);
            NextState = ElfChampionState.Idle;
        }


        /// <summary>
        /// Executes an action that reads based on the current state of the entity.
        /// </summary>
        private void ExecuteState(ElfChampionState state)
        {
            switch (state)
            {
                // A basic attack only chains when the interrupt type is AnyMove. Under any other
                // type the request is dropped, and the queue still resets.
                case ElfChampionState.BasicAttack:
                    if (_skillInterruptType == SkillInterruptType.AnyMove)
                    {
                        HandleBasicAttack();
                    }

                    break;
                case ElfChampionState.Dash:
                    HandleDash();
                    break;

                case ElfChampionState.Shift:
                    HandleShift();
                    break;

                case ElfChampionState.Ultimate:
                    HandleUltimate();
                    break;

                case ElfChampionState.Guard:
                    HandleMouseR();
                    break;

                case ElfChampionState.Counter:
                    HandleCounter();
                    break;

                case ElfChampionState.Parry:
                    HandleParry();
                    break;

                case ElfChampionState.Hit:
                    HandleHit();
                    break;

                case ElfChampionState.Stun:
                    HandleStun();
                    break;
                case ElfChampionState.Dead:
                    HandleDead();
                    break;

                // Idle and Walk are handled only under AnyMove, so movement never overrides a
                // skill that narrowed the interrupt type.
                case ElfChampionState.Idle:
                case ElfChampionState.Walk:
                    if (_skillInterruptType == SkillInterruptType.AnyMove)
                    {
                        HandleMove(state);
                    }

                    break;
            }
        }

        #endregion


        /// <summary>
        /// Spawns a sprite prefab loaded from Resources at the sprite's position and rotation and
        /// mirrors its flip. The instance is not parented, so it stays where it spawned.
        /// </summary>
        public void CreateEffect(string path)
        {
            var effect = Instantiate(
                Resources.Load<SpriteRenderer>(path),
                _spriteRenderer.transform.position,
                _spriteRenderer.transform.rotation);

            effect.flipX = _spriteRenderer.flipX;
        }

        /// <summary>
        /// Reopens input when called. AnyMove also re-enables the Move action before storing the
        /// type, so movement and queued basic attacks resume together.
        /// </summary>
        public void SetAllowNextAction(SkillInterruptType type)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (type == SkillInterruptType.AnyMove)
                EnableMove();

            _skillInterruptType = type;
        }

        /// <summary>
        /// Steps the body value units toward the last mouse aim. An unwalkable target cancels the
        /// step instead of shortening it.
        /// </summary>
        public void MoveFront(float value)
        {
            if (!IsSpawned || !IsOwner)
                return;

            var target = transform.position + _moveFrontVector * value;

            if (IsWalkableXZ(target))
            {
                _rigidbody.Rigidbody.MovePosition(target);
            }
        }

        /// <summary>
        /// The dash target lies value units along the last non-zero velocity on the XZ plane. For
        /// value 3 and a last velocity of (0, -4), it is 3 units toward -z. A champion that has not
        /// moved since spawning dashes along x toward its facing.
        /// </summary>
        public void DashMovement(float value)
        {
            if (!IsSpawned || !IsOwner)
                return;

            Vector3 target;

            // 전에 LinearVelocity가 0보다 큰 경우
            // 이동하고 있었던 경우
            if (LastLinearVelocity.magnitude > 0.0f)
            {
                target = transform.position + new Vector3(LastLinearVelocity.x, 0.0f, LastLinearVelocity.y).normalized * value;
                Debug.Log($"LinearVelocity x: {LastLinearVelocity.x}, y: {LastLinearVelocity.y}");
            }

            // 멈춰있었던 경우
            else
            {
                var direction = _spriteRenderer.flipX ? -1f : 1f;
                target = transform.position + new Vector3(direction * value, 0f, 0f);
            }

            if (IsWalkableXZ(target))
            {
                _rigidbody.Rigidbody.MovePosition(target);
            }
        }

        /// <summary>
        /// Moves the champion 3 units along _ultimateVector, the same offset UltimateAction uses
        /// for the centre of its attack area.
        /// </summary>
        public void OnUltimateMove()
        {
            if (!IsSpawned || !IsOwner)
                return;

            var target = transform.position + _ultimateVector * 3.0f;

            if (IsWalkableXZ(target))
            {
                _rigidbody.Rigidbody.MovePosition(target);
            }
        }

        /// <summary>
        /// Adds events to the four attack clips. Each clip gets a frame-0 event calling
        /// SetAllowNextAction with int 0, plus a later one with int 1, at frame 7 for clips 1 and 2
        /// and frame 9 for clips 3 and 4.
        /// </summary>
        private void RegisterAnimationEvents()
        {
            AddEventAtFrame(_animationSynchronizer.GetClip("attack01_normal"),
                frame: 0,
                functionName: nameof(SetAllowNextAction));

            AddEventAtFrame(_animationSynchronizer.GetClip("attack02_normal"),
                frame: 0,
                functionName: nameof(SetAllowNextAction));

            AddEventAtFrame(_animationSynchronizer.GetClip("attack03_normal"),
                frame: 0,
                functionName: nameof(SetAllowNextAction));

            AddEventAtFrame(_animationSynchronizer.GetClip("attack04_normal"),
                frame: 0,
                functionName: nameof(SetAllowNextAction));


            AddEventAtFrame(_animationSynchronizer.GetClip("attack01_normal"),
                frame: 7,
                functionName: nameof(SetAllowNextAction),
                intParam: 1);

            AddEventAtFrame(_animationSynchronizer.GetClip("attack02_normal"),
                frame: 7,
                functionName: nameof(SetAllowNextAction),
                intParam: 1);

            AddEventAtFrame(_animationSynchronizer.GetClip("attack03_normal"),
                frame: 9,
                functionName: nameof(SetAllowNextAction),
                intParam: 1);

            AddEventAtFrame(_animationSynchronizer.GetClip("attack04_normal"),
                frame: 9,
                functionName: nameof(SetAllowNextAction),
                intParam: 1);
        }

        /// <summary>
        /// Converts a frame index to seconds with the clip's frame rate (frame 9 at 12 fps is 0.75
        /// s) and appends an event carrying the given parameters.
        /// </summary>
        private void AddEventAtFrame(AnimationClip clip,
            int frame,
            string functionName,
            string stringParam = null,
            float floatParam = 0f,
            int intParam = 0,
            UnityEngine.Object objectParam = null)
        {
            float time = frame / clip.frameRate;

            AnimationEvent evt = new AnimationEvent
            {
                time = time,
                functionName = functionName,
                stringParameter = stringParam,
                floatParameter = floatParam,
                intParameter = intParam,
                objectReferenceParameter = objectParam
            };
            clip.AddEvent(evt);
        }

        #region Binding Methods

        /// <summary>
        /// Switches to the player action map and subscribes the owner callbacks. Move listens to
        /// started, performed and canceled, so releasing every key delivers a zero vector. Interact
        /// listens to both started and canceled for the hold-to-revive gauge.
        /// </summary>
        private void BindInputActions()
        {
            //플레이어 컨트롤
            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.Player);
            InputManager.Instance.PlayerInput.actions["Dash"].started += OnDash;
            InputManager.Instance.PlayerInput.actions["Move"].started += OnMove;
            InputManager.Instance.PlayerInput.actions["Move"].performed += OnMove;
            InputManager.Instance.PlayerInput.actions["Move"].canceled += OnMove;
            InputManager.Instance.PlayerInput.actions["Attack"].started += OnAttack;
            InputManager.Instance.PlayerInput.actions["Skill1"].started += OnSkill1;
            InputManager.Instance.PlayerInput.actions["Skill2"].started += OnSkill2;
            InputManager.Instance.PlayerInput.actions["Ultimate"].started += OnUltimate;
            InputManager.Instance.PlayerInput.actions["Interact"].started += OnInteract;
            InputManager.Instance.PlayerInput.actions["Interact"].canceled += OnInteract;
            InputManager.Instance.PlayerInput.actions["Remove"].started += OnRemove;
            InputManager.Instance.PlayerInput.actions["ESC"].started += OnESC;

            InputManager.Instance.PlayerInput.actions["FullMadness"].started += OnFullMadness;
            InputManager.Instance.PlayerInput.actions["GotoMiniboss"].started += OnGotoMiniboss;
            InputManager.Instance.PlayerInput.actions["GotoMainboss"].started += OnGotoMainboss;

            // 아이템 슬롯 (Slot1, Slot2, Slot3, Slot4)
            for (int i = 1; i <= 4; i++)
            {
                int slotIndex = i - 1; // 0~3
                string actionName = $"Slot{i}";

                var action = InputManager.Instance.PlayerInput.actions.FindAction(actionName);
                if (action != null)
                {
                    action.started += (ctx) => OnSlotKeyPressed(slotIndex);
                    action.canceled += (ctx) => OnSlotKeyReleased(slotIndex);
                }
            }
        }

        #endregion

        #region State Control

        /// <summary>
        /// Toggles the Move action. Update stops queuing Idle or Walk while Move is disabled, and
        /// every skill action disables it for the length of its animation.
        /// </summary>
        public void EnableMove()
        {
            EntityActionManager.GetAction("Move").Enable();
        }

        public void DisableMove()
        {
            EntityActionManager.GetAction("Move").Disable();
        }

        #endregion

        #region Shields

        /// <summary>
        /// Owner-only, because _shieldPoint is written here. Each shield gets its own expiry
        /// coroutine; if damage has already emptied and removed the shield, the expiry finds
        /// nothing and leaves the total alone.
        /// </summary>
        public void AddShield(float amount, float duration)
        {
            if (!IsOwner)
                return;

            Shield shield = new Shield(amount);
            _shields.Add(shield);
            StartCoroutine(RemoveShieldAfterDuration(shield, duration));
            _shieldPoint.Value = GetTotalShield();
        }

        private System.Collections.IEnumerator RemoveShieldAfterDuration(Shield shield, float duration)
        {
            yield return new WaitForSeconds(duration);
            if (_shields.Contains(shield))
            {
                _shields.Remove(shield);
                _shieldPoint.Value = GetTotalShield();
            }
        }

        /// <summary>
        /// Sum of the remaining shield amounts, or 0 when there are no shields.
        /// </summary>
        public float GetTotalShield()
        {
            float totalAmount = 0f;
            foreach (var shield in _shields)
            {
                totalAmount += shield.Amount;
            }

            return totalAmount;
        }

        #endregion

        #region PVP

        /// <summary>
        /// Entered when health reaches zero. The coroutine handle doubles as a guard so later hits
        /// cannot restart the countdown. Control and velocity are cut before the Stun action sets
        /// the replicated state.
        /// </summary>
        private void Stun()
        {
            if (_stunCoroutine != null)
            {
                return;
            }

            _canControl = false;
            _rigidbody.Rigidbody.linearVelocity = Vector3.zero;
            _stunCoroutine = StartCoroutine(StunTimer());

            if (!EntityActionManager.GetAction("Stun").TryExecute())
            {
                Debug.Log("Cannot execute Stun action");
            }
        }

        /// <summary>
        /// Counts frame time and reports the remaining fraction to the HUD, so 5 s into a 20 s stun
        /// shows 0.75. Unless ReviveRpc stops it first, it ends by calling Die.
        /// </summary>
        private System.Collections.IEnumerator StunTimer()
        {
            float time = 0f;
            while (time < _stunduration)
            {
                yield return null;
                time += Time.deltaTime;
                _hud?.UpdateStunBar(1f - time / _stunduration);
            }
            
            Die();
        }

        /// <summary>
        /// Runs the Dead action, which sets the replicated state to Dead and plays the death clip.
        /// </summary>
        private void Die()
        {
            if (!EntityActionManager.GetAction("Dead").TryExecute())
            {
                Debug.Log("Cannot execute Dead action");
            }
        }

        #endregion

        #region NetworkVariable Event Handler

        /// <summary>
        /// Shared callback for health and shield changes. On the owner, when health plus shields
        /// exceed max, both bars scale to that sum: 80 health and 40 shield with 100 max give about
        /// 0.67 for health and a full shield bar. Otherwise both scale to max, so 50 and 20 give
        /// 0.5 and 0.7, with the shield bar drawn cumulatively. Other peers update only the party
        /// HP bar, which ignores shields.
        /// </summary>
        private void UpdateHpBar(float oldValue, float newValue)
        {
            if (IsOwner)
            {
                // NOTE: 체력 > 0 ? 체력과 실드 합량이 Max인 경우와 아닌 경우 나눠서 시각화
                if (_healthPoint.Value + GetTotalShield() > MaxHealthPoint.Value)
                {
                    _hud?.UpdateHpBar(_healthPoint.Value / (_healthPoint.Value + GetTotalShield()));
                    _hud?.UpdateShieldBar((_healthPoint.Value + GetTotalShield()) / (_healthPoint.Value + GetTotalShield()));
                }
                else
                {
                    _hud?.UpdateHpBar(_healthPoint.Value / MaxHealthPoint.Value);
                    _hud?.UpdateShieldBar((_healthPoint.Value + GetTotalShield()) / MaxHealthPoint.Value);
                }
            }
            else if (SessionConnector.Instance != null)
            {
                _hud?.AddOrUpdatePartyPlayerHpBar(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId),
                    _healthPoint.Value / MaxHealthPoint.Value);
            }
        }

        /// <summary>
        /// Runs on every peer. Crossing to 100 or more spawns the madness prefab under the head
        /// point, turns the nickname red, switches to the PVP music and opens the madness popup. A
        /// change that stays at or above 100, or a missing head point, returns before anything
        /// else, including the owner's gauge update. Every change that lands below 100 requests the
        /// dungeon music and a white nickname.
        /// </summary>
        private void OnMadnessPointChanged(float oldValue, float newValue)
        {
            if (newValue >= 100)
            {
                if (oldValue >= 100)
                    return;

                if (_headPoint == null)
                    return;

                // Head 하위에 "madness" 프리팹 생성
                GameObject madnessObj = Instantiate(
                    Resources.Load<GameObject>("Prefab/madness"),
                    _headPoint
                );

                _playerCanvas.SetNickNameColor(Color.red);

                // 플레이어 원샷 사운드 송출
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBGM("event:/BGM/PVP_bgm");
                    AudioManager.Instance.PlayOneShot("event:/UI/madness", this.gameObject);
                }
                
                if (UiManager.Instance != null)
                {
                    UiManager.Instance.ShowPopupUI<UiMadnessPopup>();
                }
            }
            else
            {
                // 필드 bgm 원상복구
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBGM("event:/BGM/Dungeon");
                }
                
                _playerCanvas.SetNickNameColor(Color.white);
            }

            // Only the owner writes the target flags. At full madness it attacks and can be hit by
            // everything; otherwise it attacks monsters and is hit under the OPPONNENT flag. Other
            // peers tint the party list entry instead.
            if (IsOwner)
            {
                _hud?.UpdateCrossGauge(newValue / 100f);

                if (newValue >= 100f)
                {
                    _attackTargets.Value = AttackTargets.ALL;
                    _hitTargets.Value = AttackTargets.ALL;
                    _playerCanvas.SetNickNameColor(Color.red);
                }
                else
                {
                    _attackTargets.Value = AttackTargets.MONSTER;
                    _hitTargets.Value = AttackTargets.OPPONNENT;
                    _playerCanvas.SetNickNameColor(Color.white);
                }
            }
            else if (SessionConnector.Instance != null)
            {
                _hud?.AddOrUpdatePartyPlayerNicknameColor(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId),
                    (newValue >= 100) ? Color.red : Color.white);
            }
        }

        /// <summary>
        /// Only the server's copy raises the stun event, when the replicated state arrives as Stun.
        /// </summary>
        private void OnCurrentStateChanged(ElfChampionState oldState, ElfChampionState newState)
        {
            if (IsServer == false)
                return;

            if (newState == ElfChampionState.Stun)
            {
                RaiseOnStun();
            }
        }

        /// <summary>
        /// Declared async void, so callers do not wait. The name is applied only after the canvas
        /// finishes initialising.
        /// </summary>
        public async void SetNickname(string nickname)
        {
            await _playerCanvas.Init();
           _playerCanvas.SetNickName(nickname);   
        }
        
        #endregion
        
        #region Callback Methods

        /// <summary>
        /// Stores the raw input only; Update derives velocity from it through the Move action.
        /// Losing control zeroes it, so walking resumes only after a new Move callback arrives.
        /// </summary>
        private void OnMove(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                _input = Vector2.zero;
                return;
            }

            _input = ctx.ReadValue<Vector2>();
        }

        /// <summary>
        /// Skill key callbacks only queue a state through SetNextState, which checks cooldowns;
        /// FixedUpdate runs the queue.
        /// </summary>
        private void OnDash(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // 소유 클라이언트만 호출 가능
            if (_canControl == false)
            {
                return;
            }

            if (ctx.started)
            {
                SetNextState(ElfChampionState.Dash);
            }
        }

        private void OnAttack(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // 소유 클라이언트만 호출 가능
            if (_canControl == false)
            {
                return;
            }

            if (ctx.started)
            {
                // During a parry, the attack key counters immediately, bypassing the queue and its
                // priority check.
                if (CurrentState == ElfChampionState.Parry)
                {
                    HandleAttackFlip();

                    if (EntityActionManager.GetAction("Counter").TryExecute() == false)
                    {
                        Debug.Log("Cannot execute Counter action");
                    }

                    return;
                }

                SetNextState(ElfChampionState.BasicAttack);
            }
        }

        private void OnSkill1(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // 소유 클라이언트만 호출 가능
            if (_canControl == false)
            {
                return;
            }

            if (ctx.started)
            {
                SetNextState(ElfChampionState.Shift);
            }
        }

        private void OnSkill2(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // 소유 클라이언트만 호출 가능
            if (_canControl == false)
            {
                return;
            }

            if (ctx.started)
            {
                SetNextState(ElfChampionState.Guard);
            }
        }

        private void OnUltimate(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // 소유 클라이언트만 호출 가능
            if (_canControl == false)
            {
                return;
            }

            if (ctx.started)
            {
                SetNextState(ElfChampionState.Ultimate);
            }
        }

        /// <summary>
        /// Slot presses and releases go straight to the item collection, and only while the
        /// champion is controllable; a release during lost control is dropped.
        /// </summary>
        private void OnSlotKeyPressed(int slotIndex)
        {
            if (!IsOwner || _itemCollection == null)
                return;

            if (_canControl == false)
            {
                return;
            }

            _itemCollection.OnSlotKeyPressed(slotIndex);
        }

        private void OnSlotKeyReleased(int slotIndex)
        {
            if (!IsOwner || _itemCollection == null)
                return;

            if (_canControl == false)
            {
                return;
            }

            _itemCollection.OnSlotKeyReleased(slotIndex);
        }
        
        /// <summary>
        /// The interaction list is checked before anything else, so item pickup is reached only
        /// when at least one interactable is in range. On a press, nearby items take precedence
        /// over the top interactable. On a release, the top interactable is always notified so a
        /// revive gauge can stop.
        /// </summary>
        private void OnInteract(InputAction.CallbackContext ctx)
        {
            // 소유 클라이언트만 호출 가능
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            if (_interactions.Count == 0)
                return;

            if (ctx.started)
            {
                // 아이템 상호작용이 우선권을 가짐
                if (_itemInteraction != null && _itemInteraction.HasNearbyItems)
                {
                    _itemInteraction.HandleItemPickup();
                }
                else if (_interactions.Count > 0)
                {
                    _interactions[0].TryInteraction(ctx, this.gameObject);
                }
            }
            else if (ctx.canceled && _interactions.Count > 0)
            {
                _interactions[0].TryInteraction(ctx, this.gameObject);
            }
        }

        /// <summary>
        /// Opens the settings popup, but only while the champion is controllable.
        /// </summary>
        private void OnESC(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            // 소유 클라이언트만 호출 가능
            if (ctx.started)
            {
                UiManager.Instance.ShowPopupUI<UiSettingPopup>();
            }
        }

        private void OnRemove(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            // 소유 클라이언트만 호출 가능
            if (ctx.started)
            {
                if (_itemInteraction != null && _itemInteraction.HasNearbyItems)
                {
                    _itemInteraction.HandleItemRemove();
                }
            }
        }

        /// <summary>
        /// Sets madness straight to 100, which fires OnMadnessPointChanged on every peer.
        /// </summary>
        private void OnFullMadness(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            // 소유 클라이언트만 호출 가능
            if (ctx.started)
            {
                MadnessPoint.Value = 100f;
            }
        }

        /// <summary>
        /// Asks the RPC handler to teleport to a fixed world position; nothing happens when no
        /// handler instance exists.
        /// </summary>
        private void OnGotoMiniboss(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            // 소유 클라이언트만 호출 가능
            if (ctx.started)
            {
                if (RpcHandler.Instance != null)
                    RpcHandler.Instance.TeleportToRpc(new Vector3(219.2f, -49.85f, 12.89f));
            }
        }

        /// <summary>
        /// Same as OnGotoMiniboss, with a different fixed position.
        /// </summary>
        private void OnGotoMainboss(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            if (_canControl == false)
            {
                return;
            }

            // 소유 클라이언트만 호출 가능
            if (ctx.started)
            {
                if (RpcHandler.Instance != null)
                    RpcHandler.Instance.TeleportToRpc(new Vector3(251.67f, -49.85f, 12.89f));
            }
        }

        #endregion

        /// <summary>
        /// A reviver that walks out of range hides the prompt without a release reaching this
        /// champion, so hiding it stops the revive gauge as a release does.
        /// </summary>
        public void SetInteractionUiVisible(bool isVisible)
        {
            _playerCanvas.SetInteractionActive(isVisible);

            // Stopping also resets the gauge to empty, so the next attempt starts from zero.
            if (!isVisible && _reviveCoroutine != null)
            {
                StopCoroutine(_reviveCoroutine);
                _reviveCoroutine = null;
                _playerCanvas.SetInteractionFillAmount(0f);
            }
        }

        /// <summary>
        /// Runs on the reviver's client against its copy of this stunned champion. A press starts
        /// the gauge, and a release stops and clears it. It always reports success.
        /// </summary>
        public bool TryInteraction(InputAction.CallbackContext ctx, GameObject interactor)
        {
            if (ctx.started)
            {
                _reviveCoroutine = StartCoroutine(StartFillGauge());
            }

            if (ctx.canceled)
            {
                Debug.Log("TryInteraction Canceled 호출");
                if (_reviveCoroutine != null)
                    StopCoroutine(_reviveCoroutine);
                _reviveCoroutine = null;
                _playerCanvas.SetInteractionFillAmount(0f);
            }

            return true;
        }

        /// <summary>
        /// Fills over _reviveDuration seconds, so 2 s into a 4 s revive shows 0.5. On completion
        /// the handle is cleared before the prompt is hidden; otherwise SetInteractionUiVisible
        /// would stop this coroutine before the revive RPC is sent to the owner.
        /// </summary>
        private System.Collections.IEnumerator StartFillGauge()
        {
            for (float timer = 0; timer <= _reviveDuration; timer += Time.deltaTime)
            {
                _playerCanvas.SetInteractionFillAmount(timer / _reviveDuration);
                yield return null;
            }

            _playerCanvas.SetInteractionFillAmount(1);
            _reviveCoroutine = null;

            SetInteractionUiVisible(false);

            ReviveRpc();
        }

        /// <summary>
        /// Delivered to the owning client from any peer, because only the owner can write this
        /// champion's state and health. It is ignored unless the champion is stunned or dead. It
        /// stops the stun countdown, restores control and half of max health (100 max gives 50),
        /// resets both states to Idle, fires the revive trigger and asks the server to raise the
        /// revive event.
        /// </summary>
        [Rpc(SendTo.Owner, RequireOwnership = false)]
        public override void ReviveRpc()
        {
            if (NetworkManager == null || NetworkManager.IsListening == false)
                return;

            if (CurrentState != ElfChampionState.Stun && CurrentState != ElfChampionState.Dead)
                return;

            if (_stunCoroutine != null)
                StopCoroutine(_stunCoroutine);

            Debug.Log("ReviveRpc 호출");

            _canControl = true;
            _stunCoroutine = null;
            _hud?.UpdateStunBar(0);
            _healthPoint.Value = MaxHealthPoint.Value / 2;
            
            CurrentState = ElfChampionState.Idle;
            NextState = ElfChampionState.Idle;

            _animationSynchronizer.SetTrigger("REVIVE");

            ReviveEventRpc();
        }

        /// <summary>
        /// Server hop so that RaiseOnRevive runs on the server, where the stun event is also
        /// raised.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void ReviveEventRpc()
        {
            if (NetworkManager == null || NetworkManager.IsListening == false)
                return;

            RaiseOnRevive();
        }

        #region Collider Detection

        /// <summary>
        /// Owner-only, so only the local player's overlaps fill the list. It runs every physics
        /// step while overlapping, and the Contains check prevents duplicates. An entry whose
        /// CanInteract turns false stays until exit.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (!IsOwner)
                return;

            if (other.TryGetComponent<IInteraction>(out var interaction) && interaction.CanInteract)
            {
                if (!_interactions.Contains(interaction))
                {
                    _interactions.Add(interaction);
                }

                SortInteractionAction();
            }
        }

        /// <summary>
        /// Leaving range hides the prompt, which for a stunned champion also stops any revive
        /// gauge. The list is then re-sorted so the next interactable shows its prompt.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (!IsOwner)
                return;

            if (other.TryGetComponent<IInteraction>(out var interaction))
            {
                if (_interactions.Contains(interaction))
                {
                    _interactions.Remove(interaction);
                    interaction.SetInteractionUiVisible(false);

                    SortInteractionAction();
                }
            }
        }

        #endregion

        /// <summary>
        /// Drops null entries, orders by InteractionPriority descending and shows the prompt only
        /// on the first entry. List.Sort is unstable, so entries with equal priority may swap
        /// places.
        /// </summary>
        private void SortInteractionAction()
        {
            _interactions.RemoveAll(interaction => interaction == null);

            // Priority(우선순위) 내림차순 (높은 우선순위가 앞에)
            _interactions.Sort((a, b) => b.InteractionPriority.CompareTo(a.InteractionPriority));

            for (int i = 0; i < _interactions.Count; i++)
            {
                _interactions[i].SetInteractionUiVisible(i == 0);
            }
        }

        /// <summary>
        /// Picks one random slash and one random blood name per call; Random.Range with int bounds
        /// excludes the upper bound, so every index is valid.
        /// </summary>
        private string[] GetEffect()
        {
            var slashAnimation = SlashAnimations[UnityEngine.Random.Range(0, SlashAnimations.Length)];
            var bloodAnimation = BloodAnimations[UnityEngine.Random.Range(0, BloodAnimations.Length)];
            return new string[] { slashAnimation, bloodAnimation };
        }

        /// <summary>
        /// Cooldown timer driven by an Awaitable. IsTimeout is true before first use and after the
        /// countdown ends, and each skill's IsReady reports it. UiCooldownAction receives
        /// remaining/duration clamped to 0..1 plus the remaining seconds each frame, then (0, 0) at
        /// the end.
        /// </summary>
        private class TimeoutController
        {
            private Awaitable _awaitable;
            private float _cooldown;

            public event Action<float, float> UiCooldownAction;  // (float ratio, float remainingCooldown)

            public bool IsTimeout => _awaitable == null || _awaitable.IsCompleted;

            /// <summary>
            /// Cancels a running countdown before starting a new one, so two loops never decrement
            /// _cooldown together.
            /// </summary>
            public void StartTimeout(float duration, CancellationToken cancellationToken)
            {
                if (_awaitable != null && _awaitable.IsCompleted == false)
                    _awaitable.Cancel();

                _awaitable = StartTimeoutInternalAsync(duration, cancellationToken);
            }

            /// <summary>
            /// Zeroes the remaining time and cancels the countdown; nothing happens when no
            /// countdown is running.
            /// </summary>
            public void StopTimeout()
            {
                if (_awaitable != null && _awaitable.IsCompleted == false)
                {
                    _cooldown = 0f;
                    _awaitable.Cancel();
                }
            }

            /// <summary>
            /// Shortens a running countdown, clamping at 0 so the loop exits on its next check.
            /// </summary>
            public void ReduceCooldown(float amount)
            {
                _cooldown -= amount;
                if (_cooldown < 0f)
                    _cooldown = 0f;
            }

            /// <summary>
            /// A 4 s duration reports ratio 0.75 and 3 s remaining after about 1 s of frames.
            /// Cancelling through the token or Cancel ends the await early, so the final (0, 0)
            /// report and the reset of _awaitable happen only when the countdown runs out.
            /// </summary>
            private async Awaitable StartTimeoutInternalAsync(float duration, CancellationToken cancellationToken)
            {
                _cooldown = duration;

                while (_cooldown > 0f)
                {
                    UiCooldownAction?.Invoke(Mathf.Clamp(_cooldown / duration, 0f, 1f), _cooldown);
                    await Awaitable.NextFrameAsync(cancellationToken);
                    _cooldown -= Time.deltaTime;
                }

                UiCooldownAction?.Invoke(0, 0);
                _awaitable = null;
            }
        }

        #region ChampionAction Definition

        /// <summary>
        /// Turns raw input into velocity. (1, 1) normalises to about (0.71, 0.71), and with move
        /// speed 5 becomes (3.54, 3.54), so diagonal movement is not faster. A non-zero result is
        /// kept as LastLinearVelocity for dashes, and the return value says whether the velocity
        /// changed.
        /// </summary>
        private class EntityMoveAction : BaseEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;

            public EntityMoveAction(ElfChampion elfChampion) : base("Move", true)
            {
                _elfChampion = elfChampion;
            }

            public int Priority => 0;
            public bool IsReady => true;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool TryExecute()
            {
                var velocity = _elfChampion.LinearVelocity;
                _elfChampion.LinearVelocity = _elfChampion._input.normalized * _elfChampion._moveSpeed.Value;

                if (_elfChampion.LinearVelocity.magnitude > 0f)
                    _elfChampion.LastLinearVelocity = _elfChampion.LinearVelocity;

                // Return if the velocity has changed.
                return velocity != _elfChampion.LinearVelocity;
            }
        }

        /// <summary>
        /// Four-step combo. The three arrays are indexed by combo step minus one and hold how far
        /// forward the hit box sits, the delay passed with the attack data, and the damage
        /// coefficient. The action is always ready; chaining is controlled by the interrupt type
        /// rather than a cooldown.
        /// </summary>
        private class BasicAttackAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            private float[] _moveDistance = { 0.5f, 0.5f, 1f, 0.25f };
            private float[] _attackTiming = { 0.2f, 0.08f, 0.23f, 0.14f };
            private float[] _attackCoefficient = { 1f, 1f, 0.7f, 1.5f };

            public BasicAttackAction(ElfChampion elfChampion) : base("BasicAttack", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 1;
            public bool IsReady => true;

            /// <summary>
            /// Clears _isWalking before starting, so HandleMove sends the WALK trigger again if
            /// movement resumes after the swing.
            /// </summary>
            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                _elfChampion._isWalking = false;
                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                // Reset Skill Type
                _elfChampion._skillInterruptType = SkillInterruptType.None;
                _elfChampion.CurrentState = ElfChampionState.BasicAttack;
                _elfChampion._attackStack += 1;
                if (_elfChampion._attackStack > _elfChampion._maxAttackStack)
                {
                    _elfChampion._attackStack = 1;
                }

                _elfChampion.DisableMove();

                var data = CreateAttackData();
                foreach (var datum in data)
                {
                    _elfChampion.SendAttackDataRpc(datum);
                }

                var awaitableCompletionSource = new AwaitableCompletionSource();
                // The clip name comes from the step, so step 2 plays attack02_normal. The
                // completion source resolves when the synchronizer finishes, and only then is Move
                // re-enabled.
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync($"attack0{_elfChampion._attackStack}_normal", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _elfChampion.EnableMove();
            }

            /// <summary>
            /// Places the hit box ahead on the facing side: on step 3 facing right it sits 0.7 + 1
            /// = 1.7 units toward +x, and facing left 1.7 toward -x. Damage is physical attack
            /// times the step coefficient, so 100 at step 4 gives 150. The size's x is negated when
            /// flipped. Step 3 adds a second hit with a later 0.38 delay that carries the sprite's
            /// rotation.
            /// </summary>
            private List<AttackData> CreateAttackData()
            {
                List<AttackData> ret = new List<AttackData>();

                var entityId = _elfChampion.NetworkObjectId;
                var startTime = _elfChampion.NetworkManager.ServerTime.Time;
                var position = _elfChampion.transform.position;

                float rotation = _elfChampion.SpriteRenderer.flipX ? 180f : 0f;
                float flipX = _elfChampion.SpriteRenderer.flipX ? -1f : 1f;
                var direction = rotation == 0f ? 1f : -1f;
                position.x += (0.7f + _moveDistance[_elfChampion._attackStack - 1]) * direction;

                AttackData ad = new AttackData(
                    entityId,
                    startTime,
                    _elfChampion._attackStack + 2,
                    position,
                    0f,//rotation
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[_elfChampion._attackStack - 1],
                    new Vector2(2.3f * flipX, 3.0f),
                    AttackDataType.NORMAL,
                    _elfChampion._attackTargets.Value,
                    _attackTiming[_elfChampion._attackStack - 1],
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    0.5f,
                    _elfChampion.GetEffect());

                ret.Add(ad);


                if (_elfChampion._attackStack == 3)
                {
                    entityId = _elfChampion.NetworkObjectId;
                    startTime = _elfChampion.NetworkManager.ServerTime.Time;
                    position = _elfChampion.transform.position;

                    rotation = _elfChampion.SpriteRenderer.flipX ? 180f : 0f;
                    direction = rotation == 0f ? 1f : -1f;
                    position.x += (0.7f + _moveDistance[_elfChampion._attackStack - 1]) * direction;



                    ad = new AttackData(
                        entityId,
                        startTime,
                        _elfChampion._attackStack + 4,
                        position,
                        rotation,
                        _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[_elfChampion._attackStack - 1],
                        new Vector2(2.3f * flipX, 3.0f),
                        AttackDataType.NORMAL,
                        _elfChampion._attackTargets.Value,
                        0.38f,
                        0.1f,
                        false,
                        false,
                        true,
                        "event:/Character/Character-sword/katana_attack",
                        0.5f,
                        0.5f,
                        _elfChampion.GetEffect());

                    ret.Add(ad);
                }

                return ret;
            }
        }

        /// <summary>
        /// Guard skill. It starts its cooldown when the guard begins, reports the cooldown to the
        /// Mouse_R slot, and sets Guard so OnAttackDataReceived turns the next valid hit into a
        /// parry. ResetCooldown lets ParryAction make guard ready again.
        /// </summary>
        private class MouseRAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public MouseRAction(ElfChampion elfChampion) : base("MouseR", true)
            {
                _elfChampion = elfChampion;
                _timeoutController = new TimeoutController();
                _timeoutController.UiCooldownAction += (ratio, remainingCooldown) =>
                {
                    _elfChampion._hud?.UpdateCooldownUI(SkillType.Mouse_R, ratio, remainingCooldown);
                };
                _animationAwaiter = null;
            }

            public int Priority => 6;
            public bool IsReady => _timeoutController.IsTimeout;

            public void ResetCooldown()
            {
                _timeoutController.StopTimeout();
            }

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            /// <summary>
            /// A call during cooldown finishes without doing anything, even though TryExecute has
            /// already returned true.
            /// </summary>
            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (_timeoutController.IsTimeout)
                {
                    _elfChampion.CurrentState = ElfChampionState.Guard;
                    _elfChampion._isWalking = false;

                    _elfChampion.DisableMove();
                    _timeoutController.StartTimeout(_elfChampion._mouseRCooldown, token);
                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("guard", true, awaitableCompletionSource));
                    _animationAwaiter = awaitableCompletionSource.Awaitable;
                    await _animationAwaiter;
                    _animationAwaiter = null;

                    _elfChampion.EnableMove();
                }
            }
        }

        /// <summary>
        /// Forward slash skill with its own cooldown, reported to the Shift_L slot. Damage uses the
        /// first coefficient, 1.7 times physical attack, so 100 gives 170.
        /// </summary>
        private class ShiftAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            private float[] _attackCoefficient = { 1.7f, 1f, 0.7f, 1.5f };

            public ShiftAction(ElfChampion elfChampion) : base("Shift", true)
            {
                _elfChampion = elfChampion;
                _timeoutController = new TimeoutController();
                _timeoutController.UiCooldownAction += (ratio, remainingCooldown) =>
                {
                    _elfChampion._hud?.UpdateCooldownUI(SkillType.Shift_L, ratio, remainingCooldown);
                };
                _animationAwaiter = null;
            }

            public int Priority => 4;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (_timeoutController.IsTimeout)
                {
                    _elfChampion._attackStack = 0;

                    _elfChampion.CurrentState = ElfChampionState.Shift;
                    _elfChampion._isWalking = false;

                    _elfChampion.DisableMove();
                    _timeoutController.StartTimeout(_elfChampion._shiftCooldown, token);

                    var data = CreateAttackData();
                    _elfChampion.SendAttackDataRpc(data);

                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("hasagi", true, awaitableCompletionSource));
                    _animationAwaiter = awaitableCompletionSource.Awaitable;
                    await _animationAwaiter;
                    _animationAwaiter = null;

                    _elfChampion.EnableMove();
                }
            }

            /// <summary>
            /// Offsets the hit one unit toward the facing side. Flipped gives rotation 0 and
            /// direction -1; unflipped gives 180 and +1. The same rotation is passed with the data.
            /// </summary>
            private AttackData CreateAttackData()
            {
                var entityId = _elfChampion.NetworkObjectId;
                var startTime = _elfChampion.NetworkManager.ServerTime.Time;
                var position = _elfChampion.transform.position;

                float rotation = _elfChampion.SpriteRenderer.flipX ? 0f : 180f;
                var direction = rotation == 0f ? -1f : 1f;
                position.x += 1f * direction;

                return new AttackData(
                    entityId,
                    startTime,
                    1,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0],
                    new Vector2(2f, 1f),
                    AttackDataType.NORMAL,
                    _elfChampion._attackTargets.Value,
                    0.2f,
                    0.2f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());
            }
        }

        /// <summary>
        /// Area skill with a long cooldown. It notifies the HUD, sends eight area hits, then plays
        /// a three-clip sequence whose middle clip depends on the aim. The cooldown callback always
        /// passes 0 as the remaining time to the R slot.
        /// </summary>
        private class UltimateAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            private float[] _attackCoefficient = { 0.6f, 1f, 0.7f, 1.5f };

            public UltimateAction(ElfChampion elfChampion) : base("Ultimate", true)
            {
                _elfChampion = elfChampion;
                _timeoutController = new TimeoutController();
                _timeoutController.UiCooldownAction += (ratio, _) =>
                {
                    _elfChampion._hud?.UpdateCooldownUI(SkillType.R, ratio, 0f);
                };
                _animationAwaiter = null;
            }

            public int Priority => 5;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (_timeoutController.IsTimeout)
                {
                    _elfChampion._attackStack = 0;
                    _elfChampion._hud?.OnUltimateUsed();

                    _elfChampion.CurrentState = ElfChampionState.Ultimate;
                    _elfChampion._isWalking = false;

                    _elfChampion.DisableMove();
                    _timeoutController.StartTimeout(_elfChampion._ultimateCooldown, token);

                    var data = CreateAttackData();
                    foreach (var datum in data)
                    {
                        _elfChampion.SendAttackDataRpc(datum);
                    }

                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    Debug.Log($"궁극기 방향 _elfChampion._ultimateVector: {_elfChampion._ultimateVector}: {GetDirectionTag(_elfChampion._ultimateVector)}");
                    _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationsAsync(new[]
                    {
                        "Ready_Right", GetDirectionTag(_elfChampion._ultimateVector), "UltSlash_Right"
                    }, true, awaitableCompletionSource));
                    _animationAwaiter = awaitableCompletionSource.Awaitable;
                    await _animationAwaiter;
                    _animationAwaiter = null;

                    _elfChampion.EnableMove();
                }
            }

            /// <summary>
            /// Eight REGIONAL hits centred 3 units along the snapped aim, identical except for
            /// delays running from 1.04 to 2.15 s. Each deals physical attack × 0.6 × the ultimate
            /// multiplier, so 100 with multiplier 1 gives 60 per hit and up to 480 if all land.
            /// </summary>
            private List<AttackData> CreateAttackData()
            {
                var ret = new List<AttackData>();

                var entityId = _elfChampion.NetworkObjectId;
                var startTime = _elfChampion.NetworkManager.ServerTime.Time;
                var position = _elfChampion.transform.position + _elfChampion._ultimateVector * 3.0f;
                float rotation = _elfChampion.SpriteRenderer.flipX ? 0f : 180f;

                var attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.04f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.55f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.65f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.75f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.85f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    1.95f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    2.05f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                attackData = new AttackData(
                    entityId,
                    startTime,
                    0,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] * _elfChampion.UltimateDamageMultiplier.Value,
                    new Vector2(5.0f, 5.0f),
                    AttackDataType.REGIONAL,
                    _elfChampion._attackTargets.Value,
                    2.15f,
                    0.1f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());

                ret.Add(attackData);

                return ret;
            }

            /// <summary>
            /// Mirrors left onto right by taking |x|, then tests against 0.5. Snapped diagonals
            /// (±0.71, 0, ±0.71) give Right+Up or Right+Down, (0, 0, 1) gives Go_Up, and any vector
            /// matching no rule falls back to Go_Right.
            /// </summary>
            private string GetDirectionTag(Vector3 dir)
            {
                dir.y = 0f; // XZ 평면에서만 사용
                dir.Normalize();

                dir.x = Mathf.Abs(dir.x);

                if (dir.z > 0.5f && dir.x > 0.5f)
                    return "Go_Right+Up";

                if (dir.z < -0.5f && dir.x > 0.5f)
                    return "Go_Right+Down";

                if (dir.x > 0.5f)
                    return "Go_Right";

                if (dir.z > 0.5f)
                    return "Go_Up";

                if (dir.z < -0.5f)
                    return "Go_Down";

                return "Go_Right"; // 기본값
            }
        }

        /// <summary>
        /// Dash with a short cooldown and no HUD cooldown callback. The displacement itself is done
        /// by DashMovement; this action resets the combo, sets Dash and plays dodge_right.
        /// </summary>
        private class DashAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public DashAction(ElfChampion elfChampion) : base("Dash", true)
            {
                _elfChampion = elfChampion;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 3;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (_timeoutController.IsTimeout)
                {
                    _elfChampion._attackStack = 0;
                    _elfChampion.CurrentState = ElfChampionState.Dash;
                    _elfChampion._isWalking = false;

                    _elfChampion.DisableMove();

                    _timeoutController.StartTimeout(_elfChampion._dashCooldown, token);

                    var awaitableCompletionSource = new AwaitableCompletionSource();
                    _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("dodge_right", true, awaitableCompletionSource));
                    _animationAwaiter = awaitableCompletionSource.Awaitable;
                    await _animationAwaiter;
                    _animationAwaiter = null;

                    _elfChampion.EnableMove();
                }
            }
        }

        /// <summary>
        /// Entered from OnAttackDataReceived while guarding. Resetting the guard cooldown first
        /// leaves guard ready at once after a parry. The cast relies on the action registered as
        /// MouseR being a MouseRAction, as GetAvailableActions sets up. While in Parry, OnAttack
        /// triggers CounterAction.
        /// </summary>
        private class ParryAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            public ParryAction(ElfChampion elfChampion) : base("Parry", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 6;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                ((MouseRAction)_elfChampion.EntityActionManager.GetAction("MouseR")).ResetCooldown();

                _elfChampion.CurrentState = ElfChampionState.Parry;
                _elfChampion._isWalking = false;

                _elfChampion.DisableMove();

                var awaitableCompletionSource = new AwaitableCompletionSource();
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("parry", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _elfChampion.EnableMove();
            }
        }

        /// <summary>
        /// Counter slash sent at once (delay 0) from the champion's own position, with a wide 9 by
        /// 2 box and damage of 1.5 times physical attack.
        /// </summary>
        private class CounterAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            private float[] _attackCoefficient = { 1.5f, 1f, 0.7f, 1.5f };

            public CounterAction(ElfChampion elfChampion) : base("Counter", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 6;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _elfChampion.CurrentState = ElfChampionState.Counter;
                _elfChampion._isWalking = false;

                _elfChampion.DisableMove();
                var data = CreateAttackData();
                _elfChampion.SendAttackDataRpc(data);
                var awaitableCompletionSource = new AwaitableCompletionSource();
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("IAICounter", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _elfChampion.EnableMove();
            }

            private AttackData CreateAttackData()
            {
                var entityId = _elfChampion.NetworkObjectId;
                var startTime = _elfChampion.NetworkManager.ServerTime.Time;
                var position = _elfChampion.transform.position;

                float rotation = _elfChampion.SpriteRenderer.flipX ? 0f : 180f;

                return new AttackData(
                    entityId,
                    startTime,
                    1,
                    position,
                    rotation,
                    _elfChampion.PhysicalAttackPoint.Value * _attackCoefficient[0],
                    new Vector2(9.0f, 2.0f),
                    AttackDataType.NORMAL,
                    _elfChampion._attackTargets.Value,
                    0f,
                    0.2f,
                    false,
                    false,
                    true,
                    "event:/Character/Character-sword/katana_attack",
                    0.5f,
                    1f,
                    _elfChampion.GetEffect());
            }
        }

        /// <summary>
        /// Flinch reaction. Clearing _input stops movement until the next Move callback, and Move
        /// is re-enabled only when the Hit clip finishes.
        /// </summary>
        private class HitAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            public HitAction(ElfChampion elfChampion) : base("Hit", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 2;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                _elfChampion._attackStack = 0;
                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _elfChampion.CurrentState = ElfChampionState.Hit;
                _elfChampion._isWalking = false;
                _elfChampion._input = Vector2.zero;

                _elfChampion.DisableMove();

                var awaitableCompletionSource = new AwaitableCompletionSource();
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("Hit", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _elfChampion.EnableMove();
            }
        }

        /// <summary>
        /// Sets both states to Stun. With NextState also Stun, Update and FixedUpdate return early,
        /// so no input is processed while down. The champion stays down after the clip until
        /// ReviveRpc or the stun timer's Die.
        /// </summary>
        private class StunAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            public StunAction(ElfChampion elfChampion) : base("Stun", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 7;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                _elfChampion._attackStack = 0;
                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _elfChampion.CurrentState = ElfChampionState.Stun;
                _elfChampion.NextState = ElfChampionState.Stun;

                _elfChampion.DisableMove();
                _elfChampion._rigidbody.Rigidbody.linearVelocity = Vector3.zero;

                var awaitableCompletionSource = new AwaitableCompletionSource();
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("Stun", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;
            }
        }

        /// <summary>
        /// Sets Dead and plays Die. ReviveRpc still accepts the Dead state, so the champion remains
        /// revivable from here.
        /// </summary>
        private class DeadAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly ElfChampion _elfChampion;
            private Awaitable _animationAwaiter;

            public DeadAction(ElfChampion elfChampion) : base("Dead", true)
            {
                _elfChampion = elfChampion;
                _animationAwaiter = null;
            }

            public int Priority => 8;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_elfChampion.IsSpawned || !_elfChampion.IsOwner || !_enabled)
                    return false;

                _elfChampion._attackStack = 0;
                ExecuteAsync(_elfChampion.destroyCancellationToken);
                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _elfChampion.CurrentState = ElfChampionState.Dead;

                _elfChampion.DisableMove();
                var awaitableCompletionSource = new AwaitableCompletionSource();
                _elfChampion.StartCoroutine(_elfChampion._animationSynchronizer.StartAnimationAsync("Die", true, awaitableCompletionSource));
                _animationAwaiter = awaitableCompletionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;
            }
        }

        #endregion
    }
}
