/*
 * Drives one networked player champion. On the owning client, input callbacks store raw values and
 * ask for states through SetNextState, which drops requests whose action is still on cooldown and
 * keeps the higher-ranked request in the NextState network variable. Each FixedUpdate first moves
 * the rigidbody from the current velocity, then TryExecuteNextState runs the queued state through
 * the named actions built in GetAvailableActions. Those nested actions set CurrentState, disable
 * Move, send AttackData by RPC, await an animation and re-enable Move. Incoming hits pass through
 * OnAttackDataReceived, are absorbed by shields, and stun the champion at zero health; the stun
 * timer ends in death unless another player's held interact completes ReviveRpc.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using DG.Tweening;
using Obriren.Entity.Actions;
using Obriren.Entity.Animation;
using Obriren.Entity.Champions;
using Obriren.Entity.Items;
using Obriren.Entity.Summon;
using Obriren.Entity.Summon.Implementations;
using Obriren.Network;
using Obriren.Network.RPC;
using Obriren.UI;
using Obriren.Utility;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WebSocketSharp;
using Logger = WebSocketSharp.Logger;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Obriren.Entity.Player
{
    /// <summary>
    /// Implements IInteraction so that other players' trigger checks can pick this champion up as a
    /// revive target while it is stunned, and accepts timed shields through AddShield, which only
    /// the owner tracks.
    /// </summary>
    public class PinkChampion : BaseChampion, IInteraction, IShieldable
    {
        /// <summary>
        /// Kept apart from the controllers each nested action creates for its own cooldown; at this
        /// level it is only stopped in OnNetworkDespawn.
        /// </summary>
        private readonly TimeoutController _timeoutController = new TimeoutController();
        /// <summary>
        /// Upper bound for _attackStack in BasicAttackAction. The stack also indexes the two-entry
        /// _moveDistance array as stack minus one, so a larger value would need that array extended
        /// to match.
        /// </summary>
        private readonly int _maxAttackStack = 2;

        /// <summary>
        /// Owner-written and readable by every peer. Actions set it when they start; Update,
        /// FixedUpdate and OnAttackDataReceived gate on it, CanInteract reads it, and the server
        /// watches it for Stun in OnCurrentStateChanged.
        /// </summary>
        [SerializeField]
        private NetworkVariable<PinkChampionState> _currentState =
            new NetworkVariable<PinkChampionState>(PinkChampionState.Idle,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Owner
            );

        /// <summary>
        /// Holds one pending state request. SetNextState writes it after the readiness and ranking
        /// checks, and TryExecuteNextState reads it and resets it to Idle; other peers can read it,
        /// but only the owner acts on it.
        /// </summary>
        [SerializeField]
        private NetworkVariable<PinkChampionState> _nextState =
            new NetworkVariable<PinkChampionState>(PinkChampionState.Idle,
                NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Owner
            );


        /// <summary>
        /// These three are fetched in Awake and asserted there, so the rest of the class uses them
        /// without null checks.
        /// </summary>
        private NetworkRigidbody _rigidbody;
        private PlayerNetworkAnimationSynchronizer _animationSynchronizer;
        private SummonPool _summonPool;

        private Awaitable _currentAnimationAwaiter;

        private Mouse _mouse;
        private Keyboard _keyboard;
        /// <summary>
        /// Speed-scaled velocity in input space, written by EntityMoveAction through
        /// LinearVelocity; HandleMovement maps its x to world X and its y to world Z.
        /// </summary>
        private Vector2 _inputVector;
        /// <summary>
        /// Last non-zero velocity. It keeps its value after input is released, so DashMovement
        /// still has a direction to dash in when the player is standing still.
        /// </summary>
        private Vector2 _lastInputVector;
        /// <summary>
        /// Unit vector from the champion toward the cursor on the champion's height plane,
        /// refreshed by HandleAttackFlip and used by MoveFront.
        /// </summary>
        private Vector3 _moveFrontVector;
        /// <summary>
        /// Raw Move action value stored by OnMove. It is cleared when control is lost and when a
        /// hit lands, which zeroes the next computed velocity.
        /// </summary>
        private Vector2 _input;

        private int _attackStack;
        /// <summary>
        /// Charge level reached: 1 to 3 while ChargeAction runs, read by ChargeAttackAction to pick
        /// coefficients and clip, and reset to 0 after that hit's clip completes.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Counts ultimate swings since the ultimate began. UltimateAttackAction increments it and
        /// UltimateFinishAction resets it to 0.
        /// </summary>
        private int _ultimateAttackStack;

        /// <summary>
        /// All values below are in seconds. The ultimate lasts _baseUltimateDuration plus
        /// _ultimateDurationPerSummon for each summon alive when it starts.
        /// </summary>
        [Header("스킬 쿨타임")]
        [SerializeField] protected float _shiftCooldown = 3f;
        [SerializeField] protected float _basicAttackCooldown = 0.1f;
        [SerializeField] protected float _mouseRCooldown = 4f;
        [SerializeField] protected float _ultimateCooldown = 30f;
        [SerializeField] protected float _dashCooldown = 0.5f;
        /// <summary>
        /// Time a downed champion waits before StunTimer calls Die; a completed revive stops the
        /// wait.
        /// </summary>
        [SerializeField] protected float _stunduration = 20f;
        [SerializeField] protected float _baseUltimateDuration = 10f;
        [SerializeField] protected float _ultimateDurationPerSummon = 5f;
        /// <summary>
        /// How long another player must hold interact on this champion for the revive gauge to
        /// fill.
        /// </summary>
        [SerializeField] protected float _reviveDuration = 4f;

        /// <summary>
        /// Prefab handed to SummonPool.SpawnSummon each time ShiftAction runs.
        /// </summary>
        [SerializeField]
        private Summon.BaseSummon _summon;

        /// <summary>
        /// Overhead canvas holding the nickname text and its colour, plus the revive prompt and its
        /// fill gauge.
        /// </summary>
        [SerializeField] private PayerCanvas _playerCanvas;

        /// <summary>
        /// Set once in OnNetworkSpawn and not refreshed afterwards, so a scene UI that changes
        /// later is not picked up here.
        /// </summary>
        protected UiInGameScene _hud;

        /// <summary>
        /// Order matters: OnAttackDataReceived drains shields front to back, and
        /// RemoveShieldAfterDuration finds its shield by reference, so each entry must be its own
        /// Shield instance.
        /// </summary>
        private readonly List<Shield> _shields = new List<Shield>();
        /// <summary>
        /// Mirrors which locomotion trigger was last fired. Actions clear it when they start, so
        /// the next move input fires WALK or ULTIMATEWALK again instead of assuming the animator
        /// still walks; HandleMovement also zeroes velocity while it is false.
        /// </summary>
        protected bool _isWalking;
        /// <summary>
        /// True from UltimateAction until UltimateFinishAction. While it is set, attack and skill 2
        /// request UltimateAttack, dash and skill 1 are ignored, the ultimate key requests the
        /// finish, and HandleMove uses the ultimate walk and idle triggers.
        /// </summary>
        private bool _isUltimateState;
        /// <summary>
        /// Set to true only by ChargeAction; while it holds, FixedUpdate re-faces the cursor every
        /// physics step. Every other attacking action clears it.
        /// </summary>
        private bool _lookAtMouse;
        /// <summary>
        /// Gate read by TryExecuteNextState and ExecuteState to decide which queued states may run;
        /// SetAllowNextAction changes it.
        /// </summary>
        [SerializeField] protected SkillInterruptType _skillInterruptType = SkillInterruptType.AnyMove;

        /// <summary>
        /// Effect name pools for GetEffect, which picks one slash and one blood entry per attack.
        /// </summary>
        private static readonly string[] SlashAnimations = { "impact1", "impact2" };

        private static readonly string[] BloodAnimations =
            { "Blood1", "Blood2", "Blood3" };

        /// <summary>
        /// Non-null while the down timer runs. Stun uses it as a guard against restarting, and
        /// ReviveRpc stops and clears it.
        /// </summary>
        private Coroutine _stunCoroutine;

        /// <summary>
        /// Handle to the ultimate countdown, kept so UltimateFinishAction can stop it when the
        /// finish starts early.
        /// </summary>
        private Coroutine _ultimateTimer;

        /// <summary>
        /// Nearby interactables, highest priority first after each sort; only the first entry shows
        /// its prompt and gets interact input.
        /// </summary>
        private List<IInteraction> _interactions = new List<IInteraction>();
        /// <summary>
        /// Looked up without an assertion, so it may be null; OnRemove checks it before every use.
        /// </summary>
        private PlayerItemInteraction _itemInteraction;
        private PlayerItemCollectionExtended _pinkItemCollection;

        /// <summary>
        /// Gauge coroutine on this champion's local copy, started when a nearby player presses
        /// interact on it; null whenever no fill is running.
        /// </summary>
        private Coroutine _reviveCoroutine;

        /// <summary>
        /// ShiftAction despawns the oldest summon when the pool already holds this many, so the
        /// count never grows past it through that path.
        /// </summary>
        [SerializeField] private int _maxSummonCount = 4;

        public int AttackStack
        {
            get => _attackStack;
            set => _attackStack = value;
        }

        /// <summary>
        /// True only while stunned, so OnTriggerStay does not add a Dead champion to anyone's list
        /// even though ReviveRpc would accept that state.
        /// </summary>
        public bool CanInteract => CurrentState == PinkChampionState.Stun;
        /// <summary>
        /// SortInteractionAction sorts descending, so this entry comes first against any
        /// interactable with a lower priority.
        /// </summary>
        public int InteractionPriority => 999;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Started without being awaited, so the setup below runs immediately while the ping
            // waits for replies.
            AfterNetworkSpawnAsync();

            Debug.LogFormat("Client {0} spawned", NetworkObject.OwnerClientId);
            Debug.LogFormat("Client {0}, IsOwner: {1}, IsServer {2}, HasAuthority: {3}",
                NetworkObject.OwnerClientId, IsOwner, IsServer, HasAuthority);

            // The HUD is optional; every HUD call in this class uses the null-conditional
            // operator, so a scene without UiInGameScene still runs.
            if (UiManager.Instance?.SceneUI is UiInGameScene uiScene) _hud = uiScene;

            // Only the owner binds input and shows its own character UI; every other peer adds
            // this player to its party list with a full bar, ratio 1.
            if (IsOwner)
            {
                _hud?.UpdateCharacterUi(Character.PinkPlayer);
                BindInputActions();
            }
            else if (SessionConnector.Instance != null)
            {
                _hud?.AddOrUpdatePartyPlayerHpBar(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId), 1);
            }

            // Health and shield changes both redraw the bars on every peer, because the owner's
            // shield bar is drawn as health plus shield.
            _healthPoint.OnValueChanged += UpdateHpBar;
            _shieldPoint.OnValueChanged += UpdateHpBar;
            _madnessPoint.OnValueChanged += OnMadnessPointChanged;
            // Registered on all peers, but the handler acts only on the server.
            _currentState.OnValueChanged += OnCurrentStateChanged;

            // The nickname is looked up by owner client id, so each peer labels this champion with
            // its owner's name.
            if (SessionConnector.Instance != null) SetNickname(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId));
        }

        /// <summary>
        /// Cancels a pending wait on the class-level TimeoutController if one is running.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            _timeoutController.StopTimeout();
        }

        /// <summary>
        /// Despite the name, this is the speed-scaled input vector rather than the rigidbody's
        /// velocity; HandleMovement turns it into the rigidbody velocity each physics step.
        /// </summary>
        public Vector2 LinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _inputVector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _inputVector = value;
        }

        /// <summary>
        /// Last non-zero value of LinearVelocity, written by EntityMoveAction and read by
        /// DashMovement for direction.
        /// </summary>
        public Vector2 LastLinearVelocity
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _lastInputVector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _lastInputVector = value;
        }

        /// <summary>
        /// Setting this writes an owner-write network variable, so the setter is meant for the
        /// owning client; other peers only read it.
        /// </summary>
        public PinkChampionState CurrentState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _currentState.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _currentState.Value = value;
        }

        /// <summary>
        /// Same write rule as CurrentState. Every peer can read it, but only the owner consumes it
        /// in TryExecuteNextState.
        /// </summary>
        public PinkChampionState NextState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _nextState.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _nextState.Value = value;
        }

        protected override void Awake()
        {
            base.Awake();

            // Input devices are captured once here; GetMouseWorldPosition reads the stored mouse
            // on each call.
            _mouse = Mouse.current;
            _keyboard = Keyboard.current;
            // AssertNotNull marks these four components as required; the two optional item
            // components below are fetched without it.
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>().AssertNotNull();
            _rigidbody = GetComponent<NetworkRigidbody>().AssertNotNull();
            _animationSynchronizer = GetComponent<PlayerNetworkAnimationSynchronizer>().AssertNotNull();
            _summonPool = GetComponent<SummonPool>().AssertNotNull();
            _itemInteraction = GetComponent<PlayerItemInteraction>();
            _pinkItemCollection = GetComponent<PlayerItemCollectionExtended>();
        }


        #region UnityMethod

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Update()
        {
            // Only the spawned owner drives input and state; other peers follow the synced
            // variables.
            if (!IsSpawned || !IsOwner)
                return;

            // Input is ignored while stunned unless death is already queued, and always ignored
            // once dead.
            if ((CurrentState == PinkChampionState.Stun && NextState != PinkChampionState.Dead) ||
                CurrentState == PinkChampionState.Dead)
                return;

            // When control is removed mid-walk, input is cleared and Idle is queued so the walk
            // animation does not continue.
            if (!_canControl)
            {
                // Either the synced Walk state or the local walk flag counts as walking here, so a
                // stale flag is cleared as well.
                if (CurrentState == PinkChampionState.Walk || _isWalking)
                {
                    _inputVector = Vector2.zero;
                    _input = Vector2.zero;
                    SetNextState(PinkChampionState.Idle);
                }

                return;
            }

            // The Move action recomputes velocity from _input and returns true only on a change.
            // Example: pressing right at speed 5 gives (5, 0), a change, so Walk is queued;
            // holding it gives no change and queues nothing; releasing gives zero and queues Idle.
            if (EntityActionManager.GetAction("Move").TryExecute())
            {
                if (_inputVector == Vector2.zero)
                {
                    SetNextState(PinkChampionState.Idle);
                    return;
                }

                SetNextState(PinkChampionState.Walk);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void FixedUpdate()
        {
            if (!IsSpawned || !IsOwner)
                return;

            if ((CurrentState == PinkChampionState.Stun && NextState != PinkChampionState.Dead) ||
                CurrentState == PinkChampionState.Dead)
                return;

            // Movement is applied before the queued state runs, so velocity in this step follows
            // the walk flag as it stood before TryExecuteNextState changed anything.
            HandleMovement();
            TryExecuteNextState();

            // Only ChargeAction turns this on, so facing follows the cursor for the whole charge.
            if (_lookAtMouse)
            {
                HandleAttackFlip();
            }
        }

        /// <summary>
        /// Sends a ping to the other peers after spawn and waits for every reply; the arguments are
        /// passed as they stand.
        /// </summary>
        private async Awaitable AfterNetworkSpawnAsync()
        {
            // The using declaration disposes the communicator when this method exits.
            using var communicator = RpcCommunicator<int>.Create();
            await communicator.SendMessage(1000, 10000);
            Debug.LogFormat("All the clients have sent pong");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void HandleMovement()
        {
            if (!IsOwner)
                return;

            // Any step that is not walking or lacks control stops the body, so an action that
            // clears _isWalking also ends sliding; MoveFront and DashMovement move the body with
            // MovePosition instead.
            if (!_isWalking || !_canControl)
            {
                _rigidbody.Rigidbody.linearVelocity = Vector3.zero;
                return;
            }

            // Input x becomes world X and input y becomes world Z; vertical velocity is always
            // zero here.
            Vector3 velocity =
                new Vector3(_inputVector.x, 0, _inputVector.y);
            // One physics step of lookahead. Example: speed 5 with a 0.02 s step checks a point
            // 0.1 units ahead; if that point is not walkable the whole velocity is zeroed rather
            // than slid along the edge.
            Vector3 delta = velocity * Time.fixedDeltaTime;
            Vector3 nextPos = _rigidbody.Rigidbody.position + delta;

            if (IsWalkableXZ(nextPos))
                _rigidbody.Rigidbody.linearVelocity = velocity;
            else
                _rigidbody.Rigidbody.linearVelocity = Vector3.zero;

            // Facing changes only on horizontal input; purely vertical movement keeps the previous
            // flip.
            if (_inputVector.x != 0 && _isWalking)
            {
                SynchronizeSpriteFlip(_inputVector.x < 0);
            }
        }

        /// <summary>
        /// Skill handlers turn toward the cursor first, so the action's CreateAttackData reads the
        /// updated flipX. A failed TryExecute is only logged; the request has already been taken
        /// out of NextState and will not run again.
        /// </summary>
        private void HandleBasicAttack()
        {
            HandleAttackFlip();

            if (!EntityActionManager.GetAction("BasicAttack").TryExecute())
                Debug.Log("Cannot execute BasicAttack action");
        }

        /// <summary>
        /// Starts the Charge action; the charge attack itself comes later, queued by the skill 2
        /// release.
        /// </summary>
        private void HandleMouseR()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("Charge").TryExecute())
                Debug.Log("Cannot execute MouseR action");
        }

        private void HandleJusticeTackle()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("JusticeTackle").TryExecute())
                Debug.Log("Cannot execute MouseR action");
        }

        private void HandleShift()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("Shift").TryExecute())
                Debug.Log("Cannot execute Shift action");
        }

        private void HandleUltimate()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("Ultimate").TryExecute())
                Debug.Log("Cannot execute Ultimate action");
        }

        private void HandleUltimateAttack()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("UltimateAttack").TryExecute())
                Debug.Log("Cannot execute Ultimate action");
        }

        private void HandleUltimateFinish()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("UltimateFinish").TryExecute())
                Debug.Log("Cannot execute Ultimate action");
        }

        /// <summary>
        /// Dash faces the movement direction rather than the cursor; with no horizontal input the
        /// current facing is kept.
        /// </summary>
        private void HandleDash()
        {
            if (_inputVector.x != 0)
            {
                SynchronizeSpriteFlip(_inputVector.x < 0);
            }

            if (!EntityActionManager.GetAction("Dash").TryExecute())
                Debug.Log("Cannot execute Dash action");
        }

        private void HandleChargeAttack()
        {
            HandleAttackFlip();
            if (!EntityActionManager.GetAction("ChargeAttack").TryExecute())
                Debug.Log("Cannot execute Counter action");
        }

        /// <summary>
        /// The hit, stun and dead handlers keep the current facing and do not look at the cursor.
        /// </summary>
        private void HandleHit()
        {
            if (!EntityActionManager.GetAction("Hit").TryExecute())
                Debug.Log("Cannot execute Hit action");
        }

        private void HandleStun()
        {
            if (!EntityActionManager.GetAction("Stun").TryExecute())
                Debug.Log("Cannot execute Stun action");
        }

        private void HandleDead()
        {
            if (!EntityActionManager.GetAction("Dead").TryExecute())
                Debug.Log("Cannot execute Dead action");
        }

        /// <summary>
        /// Walk and idle triggers are swapped only when _isWalking changes, so holding a direction
        /// does not fire the trigger again. The other triggers are reset so a stale one cannot flip
        /// the animator back.
        /// </summary>
        private void HandleMove()
        {
            if (_inputVector == Vector2.zero)
            {
                // Returning to idle waits until the animator is in a locomotion state, so stopping
                // input during an attack clip does not cut it short.
                if (_animationSynchronizer.IsInState("idle") ||
                    _animationSynchronizer.IsInState("WALK") ||
                    _animationSynchronizer.IsInState("UltimateWALK") ||
                    _animationSynchronizer.IsInState("Ultimateidle"))
                {
                    if (_isWalking)
                    {
                        if (_isUltimateState)
                        {
                            _animationSynchronizer.ResetTrigger("WALK");
                            _animationSynchronizer.ResetTrigger("IDLE");
                            _animationSynchronizer.ResetTrigger("ULTIMATEWALK");
                            _animationSynchronizer.SetTrigger("ULTIMATEIDLE");
                        }
                        else
                        {
                            _animationSynchronizer.ResetTrigger("ULTIMATEWALK");
                            _animationSynchronizer.ResetTrigger("ULTIMATEIDLE");
                            _animationSynchronizer.ResetTrigger("WALK");
                            _animationSynchronizer.SetTrigger("IDLE");
                        }

                        _isWalking = false;
                    }

                    // Idle is written even when the walk flag was already false, as soon as the
                    // animator sits in a locomotion state.
                    CurrentState = PinkChampionState.Idle;
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (!_isWalking)
                {
                    if (_isUltimateState)
                    {
                        _animationSynchronizer.ResetTrigger("WALK");
                        _animationSynchronizer.ResetTrigger("IDLE");
                        _animationSynchronizer.ResetTrigger("ULTIMATEIDLE");
                        _animationSynchronizer.SetTrigger("ULTIMATEWALK");
                    }
                    else
                    {
                        _animationSynchronizer.ResetTrigger("ULTIMATEIDLE");
                        _animationSynchronizer.ResetTrigger("ULTIMATEWALK");
                        _animationSynchronizer.ResetTrigger("IDLE");
                        _animationSynchronizer.SetTrigger("WALK");
                    }

                    _isWalking = true;
                }

                // Written on every call with input, not only on the change from idle to walk.
                CurrentState = PinkChampionState.Walk;
            }

            // The blend values are the speed-scaled velocity, not the raw input; for example,
            // speed 5 held toward up-right gives about 3.54 on both axes.
            _animationSynchronizer.SetFloat("MoveX", _inputVector.x);
            _animationSynchronizer.SetFloat("MoveY", _inputVector.y);
        }

        /// <summary>
        /// Both values come from the cursor projected at the champion's height when the ray hits,
        /// so _moveFrontVector normally has no vertical part.
        /// </summary>
        private void HandleAttackFlip()
        {
            SynchronizeSpriteFlip(GetMouseWorldPosition().x < transform.position.x);
            _moveFrontVector = (GetMouseWorldPosition() - transform.position).normalized;
        }


        /// <summary>
        /// Projects the cursor onto a horizontal plane at the champion's height. If the ray misses,
        /// it returns the world origin, which then sets the facing direction.
        /// </summary>
        private Vector3 GetMouseWorldPosition()
        {
            // Camera.main must exist here; the screen position comes from the mouse device stored
            // in Awake.
            Ray ray = Camera.main.ScreenPointToRay(_mouse.position.ReadValue());
            // Plane with an upward normal passing through the champion's current height.
            Plane groundPlane =
                new Plane(Vector3.up,
                    new Vector3(0, transform.position.y, 0)); // 월드 Y축 기준의 평면 (아이소메트릭 Z = 월드 Y)
            if (groundPlane.Raycast(ray, out float distance))
            {
                Vector3 worldPosition = ray.GetPoint(distance);
                // Y is forced back to the champion's height so the direction maths that follows
                // stays horizontal.
                return new Vector3(worldPosition.x, transform.position.y, worldPosition.z);
            }

            return Vector3.zero;
        }

        private string[] GetEffect()
        {
            // The integer Random.Range excludes its upper bound, so each index stays within its
            // array.
            string effect1 = SlashAnimations[Random.Range(0, SlashAnimations.Length)];
            string effect2 = BloodAnimations[Random.Range(0, BloodAnimations.Length)];
            return new string[] { effect1, effect2 };
        }

        #endregion

        #region Rpc

        /// <summary>
        /// Sent to every peer, including the one that took the hit, so the sound plays everywhere
        /// at this champion's object.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        protected void SynchronizeHitEffectSoundRpc(string path)
        {
            // Skipped when the network manager is gone or no longer listening.
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            Debug.Log("사운드 path"+path);
            AudioManager.Instance.PlayOneShot(path, gameObject);
        }

        #endregion

        #region UserDefinedMethods

        /// <summary>
        /// Each action passes its name to the base constructor, and that name is the key that
        /// GetAction and SetNextState use. Each instance keeps its own cooldown controller, so
        /// cooldowns are tracked per action.
        /// </summary>
        protected override IEnumerable<IChampionAction> GetAvailableActions()
        {
            List<IChampionAction> availableActions = new List<IChampionAction>();

            availableActions.Add(new EntityMoveAction(this));
            availableActions.Add(new BasicAttackAction(this));
            availableActions.Add(new ChargeAction(this));
            availableActions.Add(new ChargeAttackAction(this));
            availableActions.Add(new ShiftAction(this));
            availableActions.Add(new UltimateAction(this));
            availableActions.Add(new UltimateFinishAction(this));
            availableActions.Add(new UltimateAttackAction(this));
            availableActions.Add(new DashAction(this));
            availableActions.Add(new HitAction(this));
            availableActions.Add(new StunAction(this));
            availableActions.Add(new DeadAction(this));
            availableActions.Add(new JusticeTackleAction(this));

            return availableActions;
        }

        /// <summary>
        /// Owner-side damage path: own attacks, stunned or dead states, attacks whose targets do
        /// not overlap this champion's hit mask, and invincibility are all ignored before any
        /// damage is applied.
        /// </summary>
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // Only the owner applies damage, since health and shield values are written from this
            // side.
            if (!IsOwner) return;
            if (attackData.EntityId == NetworkObjectId) return;
            if (CurrentState == PinkChampionState.Stun || CurrentState == PinkChampionState.Dead) return;
            // Bitwise test: the hit counts only if the attack's target flags share a bit with this
            // champion's hit mask, which OnMadnessPointChanged sets.
            if ((_hitTargets.Value & attackData.Targets) == 0) return;
            if (_playerDamageState == PlayerDamageState.Invincible) return;

            Debug.LogFormat("{0} received attack data: {1}", gameObject.name, attackData.Damage);
            // reducedDamagePercent is a multiplier, not a reduction amount: 0.2 during the tackle
            // means a 50 damage hit becomes 10.
            attackData.Damage *= reducedDamagePercent.Value;
            if (!attackData.HitEffectSoundPath.IsNullOrEmpty())
            {
                SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
            }

            // Shields absorb damage in the order they were added. Example: shields of 15 and 20
            // against 25 damage leave the first at 0, the second at 10, and no health loss.
            for (var i = 0; i < _shields.Count && attackData.Damage > 0f; i++)
            {
                var shield = _shields[i];

                if (shield.Amount > attackData.Damage)
                {
                    shield.Amount -= attackData.Damage;
                    attackData.Damage = 0f;
                }
                else
                {
                    attackData.Damage -= shield.Amount;
                    shield.Amount = 0f;
                }
            }

            // Emptied shields are removed after the loop so the indices stay valid while it runs;
            // the synced shield total is then refreshed even when no shield changed.
            _shields.RemoveAll(s => s.Amount <= 0f);
            _shieldPoint.Value = GetTotalShield();
            _hud?.HitOverlayActive();

            if (attackData.Damage > 0f)
            {
                // Remaining damage is rounded up, so 0.1 leftover still costs one health point.
                _healthPoint.Value -= Mathf.Ceil(attackData.Damage);
                // Reaching zero health stuns instead of killing; death only follows when the stun
                // timer runs out without a revive.
                if (_healthPoint.Value <= 0f)
                {
                    Stun();
                }
                else
                {
                    // The hit reaction plays only in the Normal damage state; other non-invincible
                    // states take the damage without the stagger animation.
                    if (_playerDamageState == PlayerDamageState.Normal)
                    {
                        // The null-conditional call makes a missing Hit action a no-op instead of
                        // an exception.
                        EntityActionManager.GetAction("Hit")?.TryExecute();
                    }
                }
            }
        }

        private void SetNextState(PinkChampionState candidate)
        {
            if(candidate == PinkChampionState.Walk)
            {
                Debug.Log("SetNextState: Walk");
            }
            // Charge maps to the ChargeAttack readiness check, so a new charge cannot start while
            // the charge attack cooldown is still running; Ultimate is checked against
            // UltimateFinish for the same reason.
            string actionName = candidate switch
            {
                PinkChampionState.BasicAttack => "BasicAttack",
                PinkChampionState.Charge => "ChargeAttack",
                PinkChampionState.ChargeAttack => "ChargeAttack",
                PinkChampionState.JusticeTackle => "JusticeTackle",
                PinkChampionState.Shift => "Shift",
                PinkChampionState.Ultimate => "UltimateFinish",
                PinkChampionState.UltimateAttack => "UltimateAttack",
                PinkChampionState.Dash => "Dash",
                PinkChampionState.Idle => "Move",
                PinkChampionState.Walk => "Move",
                _ => null
            };

            Debug.Log("actionName: "+actionName);

            // Candidates missing from the switch, such as UltimateFinish, Hit, Stun and Dead, map
            // to null and skip the readiness check entirely.
            if (actionName != null)
            {
                // A queued state is dropped here when its action is still on cooldown, so
                // NextState never holds a request that would fail on execution.
                IChampionAction action = EntityActionManager.GetAction(actionName) as IChampionAction;
                // An action that is not an IChampionAction casts to null and is let through as
                // well.
                if (action != null && !action.IsReady)
                {
                    Debug.Log("actionName: is not ready");
                    return;
                }
            }

            // States are ordered by enum value: a candidate replaces the queued state only if it
            // ranks equal or higher, so within one physics step a dash or skill request is not
            // overwritten by a later Idle or Walk request.
            if (candidate >= NextState)
            {
                NextState = candidate;
                Debug.Log($"NextState set to {candidate}");
            }
        }

        /// <summary>
        /// Runs once per FixedUpdate on the owner and consumes NextState, always resetting it to
        /// Idle so a request is executed at most once.
        /// </summary>
        private void TryExecuteNextState()
        {
            // None blocks every queued state, including dash; DodgeOnly lets only Dash through and
            // drops the rest, because NextState is not reset before these returns and would
            // otherwise run later.
            if (_skillInterruptType == SkillInterruptType.None)
                return;
            if (_skillInterruptType == SkillInterruptType.DodgeOnly &&
                NextState != PinkChampionState.Dash)
                return;

            // The reset follows execution, so any NextState value the executed action writes
            // before its first await is replaced by Idle.
            ExecuteState(NextState);
            NextState = PinkChampionState.Idle;
        }

        private void ExecuteState(PinkChampionState state)
        {
            // BasicAttack, Idle and Walk only run under AnyMove, so under DodgeOnly the dash
            // branch is the only path that reaches here.
            switch (state)
            {
                case PinkChampionState.BasicAttack:
                    if (_skillInterruptType == SkillInterruptType.AnyMove)
                        HandleBasicAttack();
                    break;
                case PinkChampionState.Dash:
                    HandleDash();
                    break;
                case PinkChampionState.Shift:
                    HandleShift();
                    break;
                case PinkChampionState.Ultimate:
                    HandleUltimate();
                    break;
                case PinkChampionState.UltimateAttack:
                    HandleUltimateAttack();
                    break;
                case PinkChampionState.UltimateFinish:
                    HandleUltimateFinish();
                    break;
                case PinkChampionState.JusticeTackle:
                    HandleJusticeTackle();
                    break;
                // The Charge state starts the charge through HandleMouseR.
                case PinkChampionState.Charge:
                    HandleMouseR();
                    break;
                case PinkChampionState.ChargeAttack:
                    HandleChargeAttack();
                    break;
                case PinkChampionState.Hit:
                    HandleHit();
                    break;
                case PinkChampionState.Stun:
                    HandleStun();
                    break;
                case PinkChampionState.Dead:
                    HandleDead();
                    break;
                case PinkChampionState.Idle:
                case PinkChampionState.Walk:
                    if (_skillInterruptType == SkillInterruptType.AnyMove)
                        HandleMove();
                    break;
            }
        }

        public void CreateEffect(string path)
        {
            // Loads the prefab by its Resources path and instantiates it locally at the sprite's
            // position and rotation; it is a plain Instantiate, not a network spawn.
            SpriteRenderer effectRenderer =
                Instantiate(Resources.Load<SpriteRenderer>(path), _spriteRenderer.transform.position,
                    _spriteRenderer.transform.rotation);
            // Mirrors the champion's facing onto the effect sprite.
            effectRenderer.flipX = _spriteRenderer.flipX;
        }

        /// <summary>
        /// Called by animation events with an int that is cast to SkillInterruptType. Move is
        /// re-enabled only for AnyMove; the other types leave it as the running action set it.
        /// </summary>
        public void SetAllowNextAction(SkillInterruptType type)
        {
            // Ignored unless this is the spawned owner, since the gate only matters on the client
            // that processes input.
            if (!IsSpawned || !IsOwner)
                return;
            if (type == SkillInterruptType.AnyMove)
            {
                EnableMove();
            }
            // The new gate is stored after Move is re-enabled and stays in force until the next
            // call.
            _skillInterruptType = type;
        }

        public void MoveFront(float value)
        {
            if (!IsSpawned || !IsOwner)
                return;
            // Example: with the cursor straight to the right and value 0.5, the target lies 0.5
            // units along +X.
            Vector3 target = transform.position + _moveFrontVector * value;

            // An unwalkable target cancels the step entirely rather than moving part of the way.
            if (IsWalkableXZ(target))
                _rigidbody.Rigidbody.MovePosition(target);
        }

        /// <summary>
        /// With no previous direction the dash goes straight left or right by facing. The target is
        /// dropped when it is not walkable, so the champion does not move at all instead of being
        /// clipped.
        /// </summary>
        public void DashMovement(float value)
        {
            if (!IsSpawned || !IsOwner)
                return;
            Vector3 target;
            // 이동 방향이 정의된 경우 해당 방향으로 이동,
            // 그렇지 않으면 Sprite flip 체크에 따라 좌우 이동
            if (LastLinearVelocity.magnitude > 0)
            {
                // Normalised so the distance equals value whatever the speed. Example: last
                // velocity (3, 4) and value 2 give an offset of (1.2, 0, 1.6).
                target = transform.position + new Vector3(LastLinearVelocity.x, 0, LastLinearVelocity.y).normalized * value;
                Debug.Log($"LinearVelocity x: {LastLinearVelocity.x}, y: {LastLinearVelocity.y}");
            }
            else
            {
                // flipX true means facing left, so the dash goes toward -X.
                float direction = _spriteRenderer.flipX ? -1f : 1f;
                target = transform.position + new Vector3(direction * value, 0, 0);
            }

            if (IsWalkableXZ(target))
                _rigidbody.Rigidbody.MovePosition(target);
        }

        /// <summary>
        /// Each normal attack clip gets two events: frame 0 locks all follow-ups, and a later frame
        /// (7 for the first two clips, 9 for the last two) reopens dodging only. At 30 fps, frame 9
        /// fires at 0.3 s into the clip.
        /// </summary>
        private void RegisterAnimationEvents()
        {
            AddEventAtFrame(_animationSynchronizer.GetClip("attack01_normal"), 0, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.None);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack02_normal"), 0, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.None);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack03_normal"), 0, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.None);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack04_normal"), 0, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.None);

            AddEventAtFrame(_animationSynchronizer.GetClip("attack01_normal"), 7, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.DodgeOnly);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack02_normal"), 7, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.DodgeOnly);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack03_normal"), 9, "SetAllowNextAction", null,
                intParam: (int)SkillInterruptType.DodgeOnly);
            AddEventAtFrame(_animationSynchronizer.GetClip("attack04_normal"), 9, "SetAllowNextAction", null, intParam: (int)SkillInterruptType.DodgeOnly);
        }

        /// <summary>
        /// Each call appends one event to the clip; calling it again for the same clip and frame
        /// adds a second event.
        /// </summary>
        private void AddEventAtFrame(AnimationClip clip, int frame, string functionName,
            string stringParam = null, float floatParam = 0f, int intParam = 0, Object objectParam = null)
        {
            // Converts a frame index to seconds for the event; with frameRate 12, frame 7 lands at
            // about 0.583 s.
            float time = frame / clip.frameRate;
            // Only intParameter matters for SetAllowNextAction; the other fields keep their
            // defaults.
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

        private void BindInputActions()
        {
            // The Player map is made active before any callback is attached.
            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.Player);
            InputManager.Instance.PlayerInput.actions["Dash"].started += OnDash;

            // Move listens to started, performed and canceled, so each value change and the
            // release reach OnMove; the release delivers a zero vector.
            InputManager.Instance.PlayerInput.actions["Move"].started += OnMove;
            InputManager.Instance.PlayerInput.actions["Move"].canceled += OnMove;
            InputManager.Instance.PlayerInput.actions["Move"].performed += OnMove;

            InputManager.Instance.PlayerInput.actions["Attack"].started += OnAttack;
            InputManager.Instance.PlayerInput.actions["Skill1"].started += OnSkill1;
            InputManager.Instance.PlayerInput.actions["Skill2"].started += OnSkill2;
            // Skill 2's release is bound too, because releasing it is what queues the charge
            // attack.
            InputManager.Instance.PlayerInput.actions["Skill2"].canceled += OnSkill2;
            InputManager.Instance.PlayerInput.actions["Ultimate"].started += OnUltimate;
            InputManager.Instance.PlayerInput.actions["Interact"].started += OnInteract;
            // Interact's release is forwarded as well so a revive gauge stops when the key is let
            // go.
            InputManager.Instance.PlayerInput.actions["Interact"].canceled += OnInteract;
            InputManager.Instance.PlayerInput.actions["Remove"].started += OnRemove;
            InputManager.Instance.PlayerInput.actions["ESC"].started += OnESC;
            InputManager.Instance.PlayerInput.actions["FullMadness"].started += OnFullMadness;
            InputManager.Instance.PlayerInput.actions["GotoMiniboss"].started += OnGotoMiniboss;
            InputManager.Instance.PlayerInput.actions["GotoMainboss"].started += OnGotoMainboss;

            for (int i = 1; i <= 4; i++)
            {
                // The index is copied into a local inside the loop so each lambda keeps its own
                // slot number instead of sharing the loop variable.
                int slotIndex = i - 1; // 클로저 문제 방지
                string actionName = $"Slot{i}";

                // With throwIfNotFound set to false, a slot action missing from the map returns
                // null and that slot is skipped.
                var action = InputManager.Instance.PlayerInput.actions.FindAction(actionName, false);
                if (action != null)
                {
                    action.started += ctx => OnSlotKeyPressed(slotIndex);
                    action.canceled += ctx => OnSlotKeyReleased(slotIndex);
                }
            }
        }

        /// <summary>
        /// Actions disable Move when they start and enable it when their animation completes;
        /// SetAllowNextAction with AnyMove can enable it earlier.
        /// </summary>
        public void EnableMove()
        {
            EntityActionManager.GetAction("Move").Enable();
        }

        public void DisableMove()
        {
            EntityActionManager.GetAction("Move").Disable();
        }

        /// <summary>
        /// The ultimate lasts longer for each summon alive at activation: with 3 summons it runs 10
        /// + 3 × 5 = 25 s. The duration is computed before UltimateAction despawns them.
        /// </summary>
        private void StartUltimateDurationCoroutine()
        {
            var duration = _baseUltimateDuration + _summonPool.SummonCount * _ultimateDurationPerSummon;
            // The handle is kept so the finish can stop this countdown before it queues
            // UltimateFinish on its own.
            _ultimateTimer = StartCoroutine(UltimateDurationRoutine(duration));
        }

        private void StopUltimateDurationCoroutine()
        {
            // Does nothing when no countdown is running; after stopping, the handle is cleared.
            if (_ultimateTimer != null)
            {
                StopCoroutine(_ultimateTimer);
                _ultimateTimer = null;
            }
        }

        /// <summary>
        /// When time runs out this queues UltimateFinish rather than running it directly, so the
        /// finish goes through the normal readiness check.
        /// </summary>
        IEnumerator UltimateDurationRoutine(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                yield return null;
                elapsed += Time.deltaTime;
                // The R cooldown UI gets the elapsed fraction, rising from 0 to 1 over the
                // ultimate.
                _hud?.UpdateCooldownUI(SkillType.R, elapsed / duration);
            }

            SetNextState(PinkChampionState.UltimateFinish);
        }


        /// <summary>
        /// Shields are tracked only on the owner; the synced shield point carries the total to the
        /// other peers.
        /// </summary>
        public void AddShield(float amount, float duration)
        {
            if (!IsOwner)
                return;

            // Each shield gets its own expiry coroutine, so shields added at different times
            // expire independently.
            var shield = new Shield(amount);
            _shields.Add(shield);
            StartCoroutine(RemoveShieldAfterDuration(shield, duration));
            // The synced total is refreshed at once, so other peers and the health bar see the new
            // shield straight away.
            _shieldPoint.Value = GetTotalShield();
        }

        /// <summary>
        /// A shield that was already used up and removed by a hit is skipped, so expiry never
        /// subtracts from the total twice.
        /// </summary>
        private IEnumerator RemoveShieldAfterDuration(Shield shield, float duration)
        {
            // WaitForSeconds uses scaled time.
            yield return new WaitForSeconds(duration);

            if (_shields.Contains(shield))
            {
                _shields.Remove(shield);
                _shieldPoint.Value = GetTotalShield();
            }
        }

        /// <summary>
        /// Returns 0 when the list is empty.
        /// </summary>
        public float GetTotalShield()
        {
            float total = 0f;
            foreach (var shield in _shields)
                total += shield.Amount;
            return total;
        }

        /// <summary>
        /// Guarded by _stunCoroutine so repeated lethal hits during one stun do not restart the
        /// timer or respawn the stun action.
        /// </summary>
        private void Stun()
        {
            if (_stunCoroutine == null)
            {
                _canControl = false;
                // Summons are removed as soon as the champion goes down, while control and
                // velocity are cut so the body stays where it fell.
                _summonPool.DespawnAllSummons();
                _rigidbody.Rigidbody.linearVelocity = Vector3.zero;
                // The timer starts before the Stun action, so the guard above is already set even
                // if the action fails to run.
                _stunCoroutine = StartCoroutine(StunTimer());
                if (!EntityActionManager.GetAction("Stun").TryExecute())
                    Debug.Log("Cannot execute Stun action");
            }
        }

        /// <summary>
        /// Counts up in real frame time; the HUD bar drains from 1 to 0 over _stunduration, 20 s by
        /// default, then the champion dies.
        /// </summary>
        IEnumerator StunTimer()
        {
            // Example: with the default 20 s, after 5 s the bar shows 0.75.
            float time = 0;
            while (time < _stunduration)
            {
                yield return null;
                time += Time.deltaTime;
                _hud?.UpdateStunBar(1 - time / _stunduration);
            }

            Die();
        }

        /// <summary>
        /// Reached only when the stun timer runs out without a revive.
        /// </summary>
        private void Die()
        {
            if (!EntityActionManager.GetAction("Dead").TryExecute())
                Debug.Log("Cannot execute Dead action");
        }

        /// <summary>
        /// When health plus shield is more than the maximum, the bars are scaled to that sum
        /// instead. Example: 80 health and 40 shield against a maximum of 100 show health at 80/120
        /// and a full shield bar.
        /// </summary>
        private void UpdateHpBar(float oldValue, float newValue)
        {
            // The owner draws its own bars; other peers only update the party bar, which shows
            // health alone and ignores shields.
            if (IsOwner)
            {
                if (_healthPoint.Value + GetTotalShield() > MaxHealthPoint.Value)
                {
                    _hud?.UpdateHpBar(_healthPoint.Value / (_healthPoint.Value + GetTotalShield()));
                    // In this branch the shield bar always gets a ratio of 1.
                    _hud?.UpdateShieldBar((_healthPoint.Value + GetTotalShield()) / (_healthPoint.Value + GetTotalShield()));

                }
                else
                {
                    // Example: 50 health, 20 shield and a maximum of 100 draw the health bar at
                    // 0.5 and the shield bar at 0.7, since the shield bar includes health.
                    _hud?.UpdateHpBar(_healthPoint.Value / MaxHealthPoint.Value);
                    _hud?.UpdateShieldBar((_healthPoint.Value + GetTotalShield()) / MaxHealthPoint.Value);
                }
            }
            else if (SessionConnector.Instance != null)
            {
                _hud?.AddOrUpdatePartyPlayerHpBar(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId), _healthPoint.Value / MaxHealthPoint.Value);
            }
        }

        /// <summary>
        /// Runs on every peer. Crossing 100 triggers the effects once, because an old value already
        /// at 100 returns early. The owner also widens its attack and hit masks to include players.
        /// </summary>
        private void OnMadnessPointChanged(float oldValue, float newValue)
        {
            if (newValue >= 100)
            {
                if (oldValue >= 100)
                {
                    return;
                }

                // A missing head point returns from the whole method, so neither the effects nor
                // the owner's target masks below are updated for this change.
                if (_headPoint == null)
                {
                    return;
                }

                // The madness effect is parented to the head point and created locally on each
                // peer.
                Instantiate(Resources.Load<GameObject>("Prefab/madness"), _headPoint);
                _playerCanvas.SetNickNameColor(Color.red);
                
                if(AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBGM("event:/BGM/PVP_bgm");
                    AudioManager.Instance.PlayOneShot("event:/UI/madness", gameObject);
                }

                if (UiManager.Instance != null)
                {
                    UiManager.Instance.ShowPopupUI<UiMadnessPopup>();
                }
            }
            else
            {
                // This branch runs for every change below 100, not only when leaving madness, so
                // the dungeon music is requested again on each change.
                if(AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayBGM("event:/BGM/Dungeon");
                }

                _playerCanvas.SetNickNameColor(Color.white);
            }

            if (IsOwner)
            {
                // The gauge is the fraction of 100; for example, 45 shows 0.45.
                _hud?.UpdateCrossGauge(newValue / 100);
                if (newValue >= 100)
                {
                    // In madness this champion can hit and be hit by players as well as enemies.
                    _attackTargets.Value = AttackTargets.Enemy | AttackTargets.Player;
                    _hitTargets.Value = AttackTargets.Enemy | AttackTargets.Player;
                    _playerCanvas.SetNickNameColor(Color.red);
                }
                else
                {
                    _attackTargets.Value = AttackTargets.Enemy;
                    // Outside madness the champion can only be hit by attacks that target players,
                    // and can only hit enemies.
                    _hitTargets.Value = AttackTargets.Player;
                    _playerCanvas.SetNickNameColor(Color.white);
                }
            }
            else if (SessionConnector.Instance != null)
            {
                // Other peers recolour this player's name in their own party list.
                _hud?.AddOrUpdatePartyPlayerNicknameColor(SessionConnector.Instance.GetNicknameByClientId(NetworkObject.OwnerClientId), newValue >= 100 ? Color.red : Color.white);
            }
        }

        /// <summary>
        /// Only the server raises the stun event, so it fires once per stun however many clients
        /// see the state change.
        /// </summary>
        private void OnCurrentStateChanged(PinkChampionState oldState, PinkChampionState newState)
        {
            if (!IsServer)
                return;
            if (newState == PinkChampionState.Stun)
            {
                RaiseOnStun();
            }
        }

        /// <summary>
        /// async void: the nickname is applied only after the canvas Init completes, and the caller
        /// does not wait for it.
        /// </summary>
        public async void SetNickname(string nickname)
        {
            await _playerCanvas.Init();
            _playerCanvas.SetNickName(nickname);
        }

        #endregion

        #region Input Acition

        private void OnMove(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;

            // Without control the raw input is cleared, so Update's Move action produces zero
            // velocity.
            if (!_canControl)
            {
                _input = Vector2.zero;
                return;
            }

            // Only the raw value is stored here; velocity and state are derived in Update.
            _input = ctx.ReadValue<Vector2>();
        }

        private void OnDash(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            // Dash is unavailable during the ultimate.
            if (_isUltimateState)
                return;
            if (ctx.started)
            {
                SetNextState(PinkChampionState.Dash);
            }
        }

        private void OnAttack(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            if (ctx.started)
            {
                // During the ultimate, the basic attack button swings the ultimate attack instead.
                if (_isUltimateState)
                {
                    SetNextState(PinkChampionState.UltimateAttack);
                    return;
                }

                SetNextState(PinkChampionState.BasicAttack);
            }
        }

        private void OnSkill1(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            // Skill 1 is blocked during the ultimate, so no summons are spawned while it runs.
            if (_isUltimateState)
                return;

            if (ctx.started)
            {
                SetNextState(PinkChampionState.Shift);
            }
        }

        private void OnSkill2(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;
            if (ctx.started)
            {
                if (_isUltimateState)
                {
                    SetNextState(PinkChampionState.UltimateAttack);
                    return;
                }

                // Pressing skill 2 during a basic attack turns it into a tackle instead of
                // starting a charge.
                if (CurrentState == PinkChampionState.BasicAttack)
                {
                    SetNextState(PinkChampionState.JusticeTackle);
                    return;
                }

                SetNextState(PinkChampionState.Charge);
            }
            else if (ctx.canceled)
            {
                // Release queues the charge attack only while still charging; if a hit or another
                // action has replaced the Charge state, the release does nothing.
                if (CurrentState == PinkChampionState.Charge)
                    SetNextState(PinkChampionState.ChargeAttack);
            }
        }

        private void OnUltimate(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;
            // The same key starts the ultimate and, while it is active, ends it early with the
            // finish.
            if (ctx.started)
            {
                if (!_isUltimateState)
                {
                    SetNextState(PinkChampionState.Ultimate);
                    return;
                }

                SetNextState(PinkChampionState.UltimateFinish);
            }
        }

        /// <summary>
        /// Slot keys are bound for slots 1 to 4 and passed here as zero-based indices 0 to 3.
        /// </summary>
        private void OnSlotKeyPressed(int slotIndex)
        {
            if (!IsOwner || _itemCollection == null)
                return;
            if (!_canControl)
                return;
            // _itemCollection is inherited; the zero-based index is passed through unchanged.
            _itemCollection.OnSlotKeyPressed(slotIndex);
        }

        private void OnSlotKeyReleased(int slotIndex)
        {
            if (!IsOwner || _itemCollection == null)
                return;
            if (!_canControl)
                return;
            _itemCollection.OnSlotKeyReleased(slotIndex);
        }

        private void OnInteract(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;
            // Both started and canceled are forwarded to the first entry; for a downed ally, these
            // start and stop its revive gauge.
            if (_interactions.Count == 0)
                return;
            if (ctx.started)
            {
                if (_interactions.Count > 0)
                    _interactions[0].TryInteraction(ctx, gameObject);
            }
            else if (ctx.canceled)
            {
                if (_interactions.Count > 0)
                    _interactions[0].TryInteraction(ctx, gameObject);
            }
        }

        private void OnESC(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            if (ctx.started)
            {
                // Opens the settings popup, but only while the champion has control.
                UiManager.Instance.ShowPopupUI<UiSettingPopup>();
            }
        }

        private void OnRemove(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            // Item removal runs only when the optional item component exists and reports nearby
            // items.
            if (ctx.started && _itemInteraction != null && _itemInteraction.HasNearbyItems)
            {
                _itemInteraction.HandleItemRemove();
            }
        }

        private void OnFullMadness(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            if (ctx.started)
            {
                // Sets madness straight to 100, the threshold OnMadnessPointChanged tests.
                MadnessPoint.Value = 100;
            }
        }

        private void OnGotoMiniboss(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            // Asks RpcHandler to teleport to a fixed world position; nothing happens without a
            // handler instance.
            if (ctx.started && RpcHandler.Instance != null)
                RpcHandler.Instance.TeleportToRpc(new Vector3(219.2f, -49.85f, 12.89f));
        }

        private void OnGotoMainboss(InputAction.CallbackContext ctx)
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (!_canControl)
                return;

            // Same as above, with a different fixed position.
            if (ctx.started && RpcHandler.Instance != null)
                RpcHandler.Instance.TeleportToRpc(new Vector3(251.67f, -49.85f, 12.89f));
        }

        #endregion

        #region IInteraction

        /// <summary>
        /// A reviver that walks out of range hides the prompt without a release reaching this
        /// champion, so hiding it stops the revive gauge as a release does.
        /// </summary>
        public void SetInteractionUiVisible(bool isVisible)
        {
            // Called by a nearby player's SortInteractionAction and OnTriggerExit on this
            // champion's local copy.
            _playerCanvas.SetInteractionActive(isVisible);

            if (!isVisible && _reviveCoroutine != null)
            {
                StopCoroutine(_reviveCoroutine);
                _reviveCoroutine = null;
                _playerCanvas.SetInteractionFillAmount(0f);
            }
        }

        /// <summary>
        /// The revive gauge fills only while interact is held; release stops the fill and resets
        /// the bar to empty.
        /// </summary>
        public bool TryInteraction(InputAction.CallbackContext ctx, GameObject interactor)
        {
            // When reached through another player's OnInteract, this runs on that player's peer,
            // so the gauge fills on their machine and completion reaches the owner through
            // ReviveRpc.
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

            // Always reports that the interaction was handled.
            return true;
        }

        /// <summary>
        /// Fills over _reviveDuration seconds, 4 by default, and triggers the revive only if the
        /// coroutine was not stopped first.
        /// </summary>
        private IEnumerator StartFillGauge()
        {
            // Example: with the default 4 s, holding for 2 s shows the gauge half full.
            for (float timer = 0f; timer <= _reviveDuration; timer += Time.deltaTime)
            {
                _playerCanvas.SetInteractionFillAmount(timer / _reviveDuration);
                yield return null;
            }

            _playerCanvas.SetInteractionFillAmount(1f);
            _reviveCoroutine = null;
            // The handle is cleared first, so hiding the prompt here does not stop the coroutine
            // that is finishing.
            SetInteractionUiVisible(false);
            ReviveRpc();
        }

        /// <summary>
        /// Runs on the owner because health and state are owner-written through the base class and
        /// the owning client's NetworkVariables; any client holding the revive gauge can ask for
        /// it.
        /// </summary>
        [Rpc(SendTo.Owner, RequireOwnership = false)]
        public override void ReviveRpc()
        {
            // Skipped when the network manager is gone or not listening.
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            // Revive applies only to a downed champion; a second completed gauge after the first
            // revive does nothing.
            if (CurrentState != PinkChampionState.Stun && CurrentState != PinkChampionState.Dead) return;
            // Stopping the timer here keeps Die from firing after the revive.
            if (_stunCoroutine != null) { StopCoroutine(_stunCoroutine); }

            _canControl = true;
            _stunCoroutine = null;
            _hud?.UpdateStunBar(0f);
            // A revived champion always comes back at half of its maximum health.
            _healthPoint.Value = MaxHealthPoint.Value / 2;
            CurrentState = PinkChampionState.Idle;
            // NextState is reset as well because StunAction set it to Stun; if it stayed that way,
            // the Stun request would be re-executed on the next step.
            NextState = PinkChampionState.Idle;
            _animationSynchronizer.SetTrigger("REVIVE");

            ReviveEventRpc();
        }

        /// <summary>
        /// Forwarded to the server so the revive event is raised in one place, mirroring the stun
        /// event in OnCurrentStateChanged.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = false)]
        public void ReviveEventRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            RaiseOnRevive();
        }


        #endregion

        #region Item
        /// <summary>
        /// Only interactables that accept interaction are added. A downed ally qualifies because
        /// CanInteract is true only while stunned, and its priority of 999 puts it ahead of the
        /// rest.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (!IsOwner)
                return;

            if (other.TryGetComponent<IInteraction>(out var interaction))
            {
                // Interactables that do not accept interaction are skipped, but one already in the
                // list stays there until OnTriggerExit or the null pruning removes it.
                if (!interaction.CanInteract)
                    return;

                if (!_interactions.Contains(interaction))
                    _interactions.Add(interaction);

                // Sorting runs on every stay callback, so the prompt follows priority changes
                // while the colliders overlap.
                SortInteractionAction();
            }
        }

        /// <summary>
        /// Leaving an interactable hides its prompt before the list is re-sorted, so the next
        /// candidate gets the prompt.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (!IsOwner)
                return;

            if (other.TryGetComponent<IInteraction>(out var interaction) && _interactions.Contains(interaction))
            {
                _interactions.Remove(interaction);
                interaction.SetInteractionUiVisible(false);

                SortInteractionAction();
            }
        }

        /// <summary>
        /// Null entries are pruned, then the list is sorted from highest to lowest priority; only
        /// the first entry shows its prompt and receives interact input.
        /// </summary>
        private void SortInteractionAction()
        {
            _interactions.RemoveAll(interaction => interaction == null);
            // Descending order, since b is compared to a. Example: priorities 999 and 10 put the
            // downed ally first.
            _interactions.Sort((a, b) => b.InteractionPriority.CompareTo(a.InteractionPriority));

            for (int i = 0; i < _interactions.Count; i++)
            {
                // Only index 0 is shown and every other entry is hidden, so an entry that was
                // first before loses its prompt.
                _interactions[i].SetInteractionUiVisible(i == 0);
            }
        }

        #endregion

        #region Action

        /// <summary>
        /// Tracks one cooldown as an Awaitable. A new start cancels the running one, and IsTimeout
        /// is true when nothing is pending or the last run finished.
        /// </summary>
        private class TimeoutController
        {
            private Awaitable _awaitable;
            private float _cooldown;

            /// <summary>
            /// Listeners receive the remaining fraction from 0 to 1 and the seconds left.
            /// </summary>
            public event Action<float, float> UiCooldownAction;

            public bool IsTimeout => _awaitable == null || _awaitable.IsCompleted;

            public void StartTimeout(float duration, CancellationToken cancellationToken)
            {
                // Cancelling the previous run means its final (0, 0) report is never sent.
                if (_awaitable != null && !_awaitable.IsCompleted)
                    _awaitable.Cancel();

                // The new run starts at once; its first report is sent before the first frame
                // wait.
                _awaitable = StartTimeoutInternalAsync(duration, cancellationToken);
            }

            public void StopTimeout()
            {
                if (_awaitable != null && !_awaitable.IsCompleted)
                    _awaitable.Cancel();
            }

            /// <summary>
            /// Clamped at zero so a reduction larger than the remaining time ends the cooldown on
            /// the next frame.
            /// </summary>
            public void ReduceCooldown(float amount)
            {
                // Affects a running countdown directly, because the loop reads _cooldown every
                // frame.
                _cooldown -= amount;
                if (_cooldown < 0f)
                    _cooldown = 0f;
            }

            /// <summary>
            /// Reports the remaining fraction each frame and ends with (0, 0) so the UI clears. If
            /// the run is cancelled, the final report is skipped and _awaitable is left set.
            /// </summary>
            private async Awaitable StartTimeoutInternalAsync(float duration, CancellationToken cancellationToken)
            {
                _cooldown = duration;
                while (_cooldown > 0f)
                {
                    UiCooldownAction?.Invoke(Mathf.Clamp(_cooldown / duration, 0f, 1f), _cooldown);
                    // Throws when the token is cancelled, which leaves the loop without reaching
                    // the final report.
                    await Awaitable.NextFrameAsync(cancellationToken);
                    // Example: duration 4 s, after about 1 s of frames the report is 0.75 with 3 s
                    // left.
                    _cooldown -= Time.deltaTime;
                }

                UiCooldownAction?.Invoke(0f, 0f);
                _awaitable = null;
            }
        }

        /// <summary>
        /// Converts raw input into a velocity scaled by move speed and returns true only when that
        /// velocity changed, so Update re-queues Idle or Walk only on an actual change.
        /// </summary>
        private class EntityMoveAction : BaseEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly Keyboard _keyboard;

            public EntityMoveAction(PinkChampion pinkChampion)
                : base("Move", true)
            {
                _pinkChampion = pinkChampion;
                _keyboard = Keyboard.current;
            }

            /// <summary>
            /// The lowest priority of these actions, and ready at all times.
            /// </summary>
            public int Priority => 0;
            public bool IsReady => true;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool TryExecute()
            {
                Vector2 beforeVector = _pinkChampion.LinearVelocity;
                // Normalising first keeps diagonals from being faster: input (1, 1) at speed 5
                // becomes about (3.54, 3.54).
                _pinkChampion.LinearVelocity = _pinkChampion._input.normalized * _pinkChampion._moveSpeed.Value;

                // 방향을 값 어디론가 저장해두기
                if (_pinkChampion.LinearVelocity.magnitude > 0)
                    _pinkChampion.LastLinearVelocity = _pinkChampion.LinearVelocity;
                // Unity's Vector2 comparison is approximate, so tiny float differences do not
                // count as a change.
                return beforeVector != _pinkChampion.LinearVelocity;
            }
        }

        private class BasicAttackAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;

            private Awaitable _animationAwaiter;

            /// <summary>
            /// Extra forward hitbox offset per combo step, indexed by _attackStack minus one.
            /// </summary>
            private float[] _moveDistance = { 0.25f, 0f };
            /// <summary>
            /// Damage multiplier per combo step; with _maxAttackStack at 2, only the first two
            /// entries are reached.
            /// </summary>
            private float[] _attackCoefficient = { 1f, 1f, 0.7f, 1.5f };

            public BasicAttackAction(PinkChampion pinkChampion)
                : base("BasicAttack", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 1;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                // Clearing the walk flag makes the next move input fire the walk trigger again.
                _pinkChampion._isWalking = false;
                // The awaitable is discarded, and TryExecute returns true even when the cooldown
                // check inside ExecuteAsync returns early.
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                    return;

                // The state is set before the combo step, so OnSkill2 sees BasicAttack during the
                // swing and can queue a tackle.
                _pinkChampion.CurrentState = PinkChampionState.BasicAttack;

                // The combo alternates 1, 2, 1, 2 while presses land before the animation ends;
                // after it finishes the stack returns to 0, so the next press starts again at 1.
                _pinkChampion._attackStack = _pinkChampion._attackStack + 1;
                if (_pinkChampion._attackStack > _pinkChampion._maxAttackStack)
                    _pinkChampion._attackStack = 1;

                _pinkChampion.DisableMove();
                _pinkChampion._lookAtMouse = false;

                // Cooldown of _basicAttackCooldown, 0.1 s by default, which IsReady reports to
                // SetNextState.
                _timeoutController.StartTimeout(_pinkChampion._basicAttackCooldown, token);

                var attackData = CreateAttackData();
                // Attack data is sent at the start of the swing, not when the clip ends.
                _pinkChampion.SendAttackDataRpc(attackData);

                var completionSource = new AwaitableCompletionSource();
                // The clip name follows the stack: attack01 or attack02.
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync(
                        $"attack0{_pinkChampion._attackStack}", true,
                        completionSource));

                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
                _pinkChampion._attackStack = 0;
            }

            private AttackData CreateAttackData()
            {
                var entityId = _pinkChampion.NetworkObjectId;
                double applyTime = _pinkChampion.NetworkManager.ServerTime.Time;
                Vector3 position = _pinkChampion.transform.position;
                // 180 when facing left, 0 when facing right.
                float flipRotation = _pinkChampion.SpriteRenderer.flipX ? 180f : 0f;

                float direction = flipRotation == 0 ? 1 : -1;
                // The stack indexes _moveDistance from 1, so only values 1 and 2 are valid here;
                // the hitbox sits 0.95 or 0.7 units in front of the champion.
                position.x += (0.7f + _moveDistance[_pinkChampion._attackStack - 1]) * direction;

                // With the stack at 1 or 2 this sends state flag 8 or 9.
                var stateFlag = _pinkChampion._attackStack + 7;

                // Example: 10 physical attack at stack 2 with coefficient 1 deals 10.
                float physicalDamage =
                       _pinkChampion.PhysicalAttackPoint.Value *
                             _attackCoefficient[_pinkChampion._attackStack - 1];
                Vector2 attackScale = new Vector2(1.8f, 3.0f);

                // GetEffect supplies random slash and blood effect names; the targets come from
                // the current attack mask, which depends on madness.
                var attackData = new AttackData(entityId, applyTime, stateFlag, position, flipRotation,
                    physicalDamage, attackScale, AttackDataType.Melee,
                    _pinkChampion._attackTargets.Value, 0.28f, 0.1f, false, false, true,
                    "event:/Character/Character-pink/mace_attack", 0.5f, 0.7f, _pinkChampion.GetEffect());

                return attackData;
            }
        }

        private class JusticeTackleAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            /// <summary>
            /// Only the first coefficient is used, so the tackle deals plain physical attack.
            /// </summary>
            private float[] _attackCoefficient = { 1f, 1f, 0.7f, 1.5f };

            public JusticeTackleAction(PinkChampion pinkChampion)
                : base("JusticeTackle", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 1;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._isWalking = false;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                // The tackle resets the basic attack combo as soon as it starts.
                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.JusticeTackle;

                _pinkChampion.DisableMove();
                _pinkChampion._lookAtMouse = false;

                var attackData = CreateAttackData();
                _pinkChampion.SendAttackDataRpc(attackData);

                // Damage taken is cut to 20% while the tackle plays. The finally block restores it
                // even when the animation await is cancelled on destroy.
                _pinkChampion.reducedDamagePercent.Value = 0.2f;
                Debug.Log($"태클 시작 데미지감소 {_pinkChampion.reducedDamagePercent.Value}");
                try
                {
                    var completionSource = new AwaitableCompletionSource();
                    _pinkChampion.StartCoroutine(
                        _pinkChampion._animationSynchronizer.StartAnimationAsync(
                            "tackle", true,
                            completionSource));

                    _animationAwaiter = completionSource.Awaitable;
                    await _animationAwaiter;
                    _animationAwaiter = null;

                    // Move is re-enabled only if the clip completes; the finally block restores
                    // damage intake either way.
                    _pinkChampion.EnableMove();
                }
                finally
                {
                    _pinkChampion.reducedDamagePercent.Value = 1f;
                    Debug.Log($"태클 종료 데미지감소 {_pinkChampion.reducedDamagePercent.Value}");
                }
            }

            private AttackData CreateAttackData()
            {
                var entityId = _pinkChampion.NetworkObjectId;
                double applyTime = _pinkChampion.NetworkManager.ServerTime.Time;
                Vector3 position = _pinkChampion.transform.position;
                // Unlike BasicAttackAction, the rotation here is 0 when facing left; the direction
                // still comes out -1 for left, so the hitbox sits 0.7 units in front.
                float flipRotation = _pinkChampion.SpriteRenderer.flipX ? 0f : 180f;


                float direction = flipRotation == 0 ? -1 : 1;
                position.x += 0.7f * direction;

                var stateFlag = 1;

                float physicalDamage =
                    _pinkChampion.PhysicalAttackPoint.Value * _attackCoefficient[0];
                // Example: 10 physical attack gives 10 damage in a 1.4 by 1.0 box.
                Vector2 attackScale = new Vector2(1.4f, 1.0f);

                var attackData = new AttackData(entityId, applyTime, stateFlag, position, flipRotation,
                    physicalDamage, attackScale, AttackDataType.Melee,
                    _pinkChampion._attackTargets.Value, 0.0f, 0.30f, false, false, true,
                    "event:/Character/Character-pink/tackle_hit", 0.5f, 1.0f, _pinkChampion.GetEffect());

                return attackData;
            }
        }


        private class ChargeAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            public ChargeAction(PinkChampion pinkChampion)
                : base("Charge", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 6;
            /// <summary>
            /// Ready at all times; when Charge is requested, SetNextState checks the charge
            /// attack's cooldown instead.
            /// </summary>
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._isWalking = false;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            /// <summary>
            /// Steps through three charge levels as long as the state stays Charge; releasing the
            /// button queues ChargeAttack, which reads the level reached.
            /// </summary>
            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.Charge;

                // Facing follows the cursor through FixedUpdate for as long as the charge lasts.
                _pinkChampion._lookAtMouse = true;
                _pinkChampion.DisableMove();
                
                try
                {
                    var animations = new[] { "charge1", "charge2", "charge3" };
                    for (int i = 0; i < animations.Length; i++)
                    {
                        // The level is set before its clip plays, so releasing during charge2
                        // attacks at level 2.
                        _pinkChampion._chargeLevel = i + 1;

                        var completionSource = new AwaitableCompletionSource();
                        _pinkChampion.StartCoroutine(
                            _pinkChampion._animationSynchronizer.StartAnimationAsync(
                                animations[i], true,
                                completionSource));

                        _animationAwaiter = completionSource.Awaitable;
                        try
                        {
                            await _animationAwaiter;
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled await ends the charge quietly; the finally block still
                            // re-enables Move.
                            break;
                        }

                        // Stops advancing as soon as another action has changed the state, leaving
                        // _chargeLevel at the last level started.
                        if (_pinkChampion.CurrentState != PinkChampionState.Charge)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    _animationAwaiter = null;
                    // _lookAtMouse stays on after the loop until the next action clears it.
                    _pinkChampion.EnableMove();
                }
            }
        }

        private class ChargeAttackAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            /// <summary>
            /// Per-level multipliers, indexed by _chargeLevel minus one.
            /// </summary>
            private float[] _physicalAttackCoefficient = { 1f, 1.5f, 2f };
            private float[] _magicAttackCoefficient = { 0.1f, 0.3f, 1.5f };

            public ChargeAttackAction(PinkChampion pinkChampion)
                : base("ChargeAttack", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                // Cooldown progress and seconds left drive the Mouse_R slot on the HUD.
                _timeoutController.UiCooldownAction += (ratio, remainingCooldown) =>
                    _pinkChampion._hud?.UpdateCooldownUI(SkillType.Mouse_R, ratio, remainingCooldown);
                _animationAwaiter = null;
            }

            public int Priority => 4;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                // A call rejected here still counted as executed in TryExecute.
                if (!_timeoutController.IsTimeout)
                    return;

                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.ChargeAttack;
                _pinkChampion._lookAtMouse = false;
                _pinkChampion.DisableMove();
                
                // The cooldown starts at release, not when the charge began.
                _timeoutController.StartTimeout(_pinkChampion._mouseRCooldown, token);

                var attackData = CreateAttackData();
                _pinkChampion.SendAttackDataRpc(attackData);

                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync(
                        $"hit{_pinkChampion._chargeLevel}", true,
                        completionSource));

                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                // Reset only after the clip completes.
                _pinkChampion._chargeLevel = 0;
                _pinkChampion.EnableMove();
            }

            private AttackData CreateAttackData()
            {
                var entityId = _pinkChampion.NetworkObjectId;
                double applyTime = _pinkChampion.NetworkManager.ServerTime.Time;
                Vector3 position = _pinkChampion.transform.position;
                float flipRotation = _pinkChampion.SpriteRenderer.flipX ? 0f : 180f;

                float direction = flipRotation == 0 ? -1 : 1;
                // The hitbox centre sits 1.5 units ahead of the champion.
                position.x += 1.5f * direction;

                var stateFlag = 0;

                // _chargeLevel must be 1 to 3 here; it is 0 only when the charge never began. At
                // level 3 with 10 physical and 10 magic attack, the hit deals 20 + 15 = 35.
                float physicalDamage =
                    _pinkChampion.PhysicalAttackPoint.Value *
                          _physicalAttackCoefficient[_pinkChampion._chargeLevel - 1];
                float magicalDamage =
                    _pinkChampion.MagicAttackPoint.Value *
                          _magicAttackCoefficient[_pinkChampion._chargeLevel - 1];
                Vector2 attackScale = new Vector2(3f, 3f);

                var attackData = new AttackData(entityId, applyTime, stateFlag, position, flipRotation,
                    physicalDamage + magicalDamage, attackScale, AttackDataType.Melee,
                    _pinkChampion._attackTargets.Value, 0.54f, 0.5f, false, false, true,
                    "event:/Character/Character-pink/mace_attack", 0.5f, 1f, _pinkChampion.GetEffect());

                return attackData;
            }
        }

        private class ShiftAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public ShiftAction(PinkChampion pinkChampion)
                : base("Shift", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                // Cooldown progress shows on the Shift_L slot.
                _timeoutController.UiCooldownAction += (ratio, remainingCooldown) =>
                    _pinkChampion._hud?.UpdateCooldownUI(SkillType.Shift_L, ratio, remainingCooldown);
                _animationAwaiter = null;
            }

            public int Priority => 4;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                    return;

                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.Shift;

                _pinkChampion._lookAtMouse = false;
                _pinkChampion._isWalking = false;

                _pinkChampion.DisableMove();

                _timeoutController.StartTimeout(_pinkChampion._shiftCooldown, token);

                // The summon count is capped at _maxSummonCount by despawning the oldest summon
                // before spawning a new one.
                if (_pinkChampion._summonPool.SummonCount == _pinkChampion._maxSummonCount)
                {
                    _pinkChampion._summonPool.DespawnOldestSummon();
                }

                // Example: with 4 summons and a cap of 4, the oldest is removed and the new one
                // keeps the count at 4.
                _pinkChampion._summonPool.SpawnSummon(_pinkChampion._summon);

                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("fuckyou", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }
        }

        private class UltimateAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            public UltimateAction(PinkChampion pinkChampion)
                : base("Ultimate", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 5;
            /// <summary>
            /// Ready at all times; SetNextState checks the UltimateFinish cooldown in its place.
            /// </summary>
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.Ultimate;
                // From here on, attack input becomes UltimateAttack until the finish.
                _pinkChampion._isUltimateState = true;

                _pinkChampion._isWalking = false;
                _pinkChampion._lookAtMouse = false;

                _pinkChampion.DisableMove();

                _pinkChampion.StartUltimateDurationCoroutine();
                // Shield size is read before the summons are despawned on the next line: 3 summons
                // give 20 + 30 = 50 shield for 10 s.
                _pinkChampion.AddShield(20 + 10 * _pinkChampion._summonPool.SummonCount, 10f);
                _pinkChampion._summonPool.DespawnAllSummons();
                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("ult_activation", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }
        }

        private class UltimateAttackAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            /// <summary>
            /// A single coefficient; the ultimate damage multiplier applies on top of it.
            /// </summary>
            private float[] _attackCoefficient = { 1f };

            public UltimateAttackAction(PinkChampion pinkChampion)
                : base("UltimateAttack", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 5;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._isWalking = false;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                    return;

                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.UltimateAttack;
                _pinkChampion._isUltimateState = true;
                // Incremented before the attack data is built, so the first swing of each ultimate
                // sees 1.
                _pinkChampion._ultimateAttackStack++;

                _pinkChampion.DisableMove();

                // Uses the basic attack's 0.1 s cooldown value, but with this action's own
                // controller.
                _timeoutController.StartTimeout(_pinkChampion._basicAttackCooldown, token);

                var attackData = CreateAttackData();
                _pinkChampion.SendAttackDataRpc(attackData);

                var completionSource = new AwaitableCompletionSource();
                // ReStart is used so fast repeated presses replay the swing; the animation index
                // caps at 3 while the stack keeps counting for the rest of the ultimate.
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.ReStartAnimationAsync(
                        $"ult_hit{Math.Min(_pinkChampion._ultimateAttackStack, 3)}", true,
                        completionSource));

                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }

            private AttackData CreateAttackData()
            {
                var entityId = _pinkChampion.NetworkObjectId;
                double applyTime = _pinkChampion.NetworkManager.ServerTime.Time;
                Vector3 position = _pinkChampion.transform.position;
                float flipRotation = _pinkChampion.SpriteRenderer.flipX ? 0f : 180f;


                float direction = flipRotation == 0 ? -1 : 1;
                position.x += 1.8f * direction;

                var stateFlag = 0;

                // Example: 10 physical attack with an ultimate multiplier of 1.5 deals 15.
                var physicalDamage =
                    _pinkChampion.PhysicalAttackPoint.Value * _attackCoefficient[0]
                                                                  * _pinkChampion.UltimateDamageMultiplier.Value;
                Vector2 attackScale = new Vector2(3.6f, 3.6f);

                var attackData = new AttackData(entityId, applyTime, stateFlag, position, flipRotation,
                    physicalDamage, attackScale, AttackDataType.Melee,
                    _pinkChampion._attackTargets.Value, _pinkChampion._ultimateAttackStack == 1 ? 0.30f : 0.1f,
                    0.1f, false, false, true,
                    "event:/Character/Character-pink/mace_attack", 0.5f, 1f, _pinkChampion.GetEffect());

                return attackData;
            }
        }

        private class UltimateFinishAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            private float[] _attackCoefficient = { 3f };

            public UltimateFinishAction(PinkChampion pinkChampion)
                : base("UltimateFinish", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                // Only the ratio goes to the R slot; the seconds left are dropped.
                _timeoutController.UiCooldownAction += (ratio, _) =>
                    _pinkChampion._hud?.UpdateCooldownUI(SkillType.R, ratio);
                _animationAwaiter = null;
            }

            public int Priority => 5;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._isWalking = false;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                    return;

                _pinkChampion._attackStack = 0;
                // The finish clears the ultimate flag and timer before its own attack, so input
                // during the finish animation goes back to normal skills.
                _pinkChampion._ultimateAttackStack = 0;
                // The HUD is told the ultimate was used as soon as the finish starts.
                _pinkChampion._hud?.OnUltimateUsed();

                _pinkChampion.CurrentState = PinkChampionState.UltimateFinish;
                _pinkChampion._isUltimateState = false;

                _pinkChampion.StopUltimateDurationCoroutine();

                _pinkChampion.DisableMove();

                // The 30 s default cooldown counts from the finish, not from activation.
                _timeoutController.StartTimeout(_pinkChampion._ultimateCooldown, token);

                var attackData = CreateAttackData();
                _pinkChampion.SendAttackDataRpc(attackData);

                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("ult_finish", true,
                        completionSource));

                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }

            private AttackData CreateAttackData()
            {
                var entityId = _pinkChampion.NetworkObjectId;
                double applyTime = _pinkChampion.NetworkManager.ServerTime.Time;
                Vector3 position = _pinkChampion.transform.position;
                float flipRotation = _pinkChampion.SpriteRenderer.flipX ? 0f : 180f;


                float direction = flipRotation == 0 ? -1 : 1;
                // The hitbox sits 2 units ahead and is the largest of these attacks at 4 by 4.
                position.x += 2f * direction;

                var stateFlag = 1;

                // Example: 10 physical attack, coefficient 3 and multiplier 1 give 30.
                var physicalDamage =
                    _pinkChampion.PhysicalAttackPoint.Value * _attackCoefficient[0] *
                          _pinkChampion.UltimateDamageMultiplier.Value;
                Vector2 attackScale = new Vector2(4.0f, 4.0f);

                var attackData = new AttackData(entityId, applyTime, stateFlag, position, flipRotation,
                    physicalDamage, attackScale, AttackDataType.Melee, _pinkChampion._attackTargets.Value,
                    0.5f, 0.1f, false, false, true,
                    "event:/Character/Character-pink/mace_attack", 0.5f, 1f, _pinkChampion.GetEffect());

                return attackData;
            }
        }

        private class DashAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private readonly TimeoutController _timeoutController;
            private Awaitable _animationAwaiter;

            public DashAction(PinkChampion pinkChampion) : base("Dash", true)
            {
                _pinkChampion = pinkChampion;
                _timeoutController = new TimeoutController();
                _animationAwaiter = null;
            }

            public int Priority => 3;
            public bool IsReady => _timeoutController.IsTimeout;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                // The walk flag is not reset here; ExecuteAsync clears it after the cooldown check
                // passes.
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                if (!_timeoutController.IsTimeout)
                    return;
                _pinkChampion._attackStack = 0;
                _pinkChampion.CurrentState = PinkChampionState.Dash;
                _pinkChampion._lookAtMouse = false;
                _pinkChampion._isWalking = false;
                _pinkChampion.DisableMove();

                // 0.5 s by default; SetNextState drops dash requests until it runs out.
                _timeoutController.StartTimeout(_pinkChampion._dashCooldown, token);

                var completionSource = new AwaitableCompletionSource();
                // This action only plays the dodge clip and holds the cooldown; the actual
                // displacement is done in DashMovement.
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("dodge", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }
        }

        private class HitAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            public HitAction(PinkChampion pinkChampion)
                : base("Hit", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 2;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                // Taking a hit resets the basic attack combo before the hit clip starts.
                _pinkChampion._attackStack = 0;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _pinkChampion.CurrentState = PinkChampionState.Hit;
                _pinkChampion._lookAtMouse = false;
                _pinkChampion._isWalking = false;

                // Raw input is cleared, so a held direction does not resume walking until the Move
                // action reports a new value.
                _pinkChampion._input = Vector2.zero;

                _pinkChampion.DisableMove();

                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("hit", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;

                _pinkChampion.EnableMove();
            }
        }

        private class StunAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            public StunAction(PinkChampion pinkChampion)
                : base("Stun", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 7;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._attackStack = 0;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            /// <summary>
            /// Sets NextState to Stun as well, so Update and FixedUpdate keep returning early while
            /// downed.
            /// </summary>
            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _pinkChampion.CurrentState = PinkChampionState.Stun;
                _pinkChampion.NextState = PinkChampionState.Stun;
                _pinkChampion._lookAtMouse = false;
                _pinkChampion.DisableMove();
                // Velocity is cut here as well as in Stun, so the body stays put even when this
                // action runs on its own.
                _pinkChampion._rigidbody.Rigidbody.linearVelocity = Vector3.zero;
               
                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("stun", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                // Nothing runs after the clip, so Move stays disabled for as long as the champion
                // is down.
                _animationAwaiter = null;
            }
        }

        private class DeadAction : BaseEntityAction, IAsyncEntityAction, IChampionAction
        {
            private readonly PinkChampion _pinkChampion;
            private Awaitable _animationAwaiter;

            public DeadAction(PinkChampion pinkChampion)
                : base("Dead", true)
            {
                _pinkChampion = pinkChampion;
                _animationAwaiter = null;
            }

            public int Priority => 8;
            public bool IsReady => true;

            public override bool TryExecute()
            {
                if (!_pinkChampion.IsSpawned || !_pinkChampion.IsOwner || !_enabled)
                    return false;

                _pinkChampion._attackStack = 0;
                _ = ExecuteAsync(_pinkChampion.destroyCancellationToken);

                return true;
            }

            /// <summary>
            /// Dead is final here: Update returns while in this state, and only a revive RPC leaves
            /// it.
            /// </summary>
            public async Awaitable ExecuteAsync(CancellationToken token)
            {
                _pinkChampion.CurrentState = PinkChampionState.Dead;
                _pinkChampion._lookAtMouse = false;
                // Move stays disabled; nothing here re-enables it after the die clip.
                _pinkChampion.DisableMove();
                var completionSource = new AwaitableCompletionSource();
                _pinkChampion.StartCoroutine(
                    _pinkChampion._animationSynchronizer.StartAnimationAsync("die", true,
                        completionSource));
                _animationAwaiter = completionSource.Awaitable;
                await _animationAwaiter;
                _animationAwaiter = null;
            }
        }

        #endregion
    }
}
