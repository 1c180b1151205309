/*
 * Runs a networked boss that walks toward the nearest champion, picks attacks from a health-based
 * selector tree, and drops into hit or groggy states when its gauges drain. On the server,
 * incoming attack data lowers health and the groggy and stagger gauges, and each drop restarts a
 * timed coroutine that refills that gauge; the groggy gauge reaching zero switches to the GROGGY
 * action. Behavior lives in nested action classes registered by name: each one's
 * ExecuteAsyncInternal runs a coroutine, and its OnAfterExecute names a follow-up action. Attack
 * sequences start their timed events through one shared coroutine registry, which hit, death and
 * attack cleanup stop together. Awake must run before anything subscribes to the gauge events,
 * because it replaces both network variables.
 */
using System;
using System.Runtime.CompilerServices;
using Obriren.Entity;
using Obriren.Entity.Animation;
using Obriren.Entity.Monster.Boss;
using Obriren.Network;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Obriren.Entity.Monster.Implementations
{
    /// <summary>
    /// Boss driven by named actions. The nested AttackActionSelector chooses which attack
    /// ChaseAction and the punch and smash chains hand over to. The action classes reach the
    /// private members below through their _entity reference, so those fields form the state shared
    /// between actions.
    /// </summary>
    public sealed class Belphegor : BaseBossMonster<BelphegorProfile>, IActionSelectableMonster<Belphegor>
    {
        /// <summary>
        /// Radius used to find the nearest champion for chasing, gazing and aiming lunges toward a
        /// target; the inspector keeps it at 0.01 or more.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _chaseRange;
        
        /// <summary>
        /// Distance passed to ChaseAsync and to PrepareAttackAsync for most attacks. It is also
        /// checked after the punch and smash chains to decide whether to pick a follow-up attack
        /// straight away.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _attackRange;

        public float ChaseRange => _chaseRange;
        
        public float AttackRange => _attackRange;

        
        /// <summary>
        /// Separate renderer for effect sprites. Its flipX is kept in step with the body through
        /// SynchronizeVfxSpriteFlipRpc rather than by the base flip logic.
        /// </summary>
        [SerializeField] 
        private SpriteRenderer _vfxSpriteRenderer;
        
        /// <summary>
        /// Plays effect clips such as smash3_vfx and punch2,3_vfx alongside the matching body
        /// sequences, without the body waiting on them.
        /// </summary>
        [SerializeField]
        private NetworkAnimationSynchronizer _vfxAnimationSynchronizer;
        

        /// <summary>
        /// Groggy gauge. Each hit outside GROGGY lowers it by damage times stagger coefficient, and
        /// at zero or below the boss enters GROGGY. Awake replaces the serialized instance with one
        /// seeded from the profile.
        /// </summary>
        [SerializeField]
        private NetworkVariable<float> _groggyPoint;
        /// <summary>
        /// Handle of the pending stagger refill, kept so a newer hit can cancel it and restart the
        /// timer.
        /// </summary>
        private Coroutine _staggerRecoveryCoroutine;
        
        /// <summary>
        /// Seconds before a drained groggy gauge refills; GroggyAction also holds its groggy pose
        /// for this long.
        /// </summary>
        [SerializeField]
        private NetworkVariable<float> _groggyRecoveryDuration;
        /// <summary>
        /// Handle of the pending groggy refill. OnGroggyPointChanged reads null as "no refill
        /// scheduled" and starts a new one in that case.
        /// </summary>
        private Coroutine _groggyRecoveryCoroutine;
        
        /// <summary>
        /// Health band last computed by the action selector: 0 above 85 percent health, 1 above 40
        /// percent, otherwise 2.
        /// </summary>
        [SerializeField]
        private int _phase;

        public int Phase
        {
            get => _phase;
            // Only a real change raises OnPhaseChanged, so the selector rewriting the same band on
            // every call does not stack the attack bonus.
            set
            {
                var previousValue = _phase;
                _phase = value;
                if(previousValue != _phase)
                {
                    OnPhaseChanged(_phase);
                }
            }
        }

        /// <summary>
        /// Thin wrapper over the network variable, so callers read and write the gauge as a plain
        /// float while writes still reach the variable's OnValueChanged subscribers.
        /// </summary>
        public float GroggyPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _groggyPoint.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _groggyPoint.Value = value;
        }
        public float GroggyRecoveryDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _groggyRecoveryDuration.Value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _groggyRecoveryDuration.Value = value;
        }

        /// <summary>
        /// Forwards subscriptions straight to the variable's OnValueChanged, so a handler attaches
        /// to whichever instance exists at subscribe time. A subscription made before Awake would
        /// sit on the variable that Awake then replaces.
        /// </summary>
        public event NetworkVariable<float>.OnValueChangedDelegate OnGroggyPointChange
        {
            add => _groggyPoint.OnValueChanged += value;
            remove => _groggyPoint.OnValueChanged -= value;
        }
        public event NetworkVariable<float>.OnValueChangedDelegate OnGroggyRecoveryDurationChange
        {
            add => _groggyRecoveryDuration.OnValueChanged += value;
            remove => _groggyRecoveryDuration.OnValueChanged -= value;
        }

        /// <summary>
        /// Built once in Awake and shared by ChaseAction and the punch and smash chains to choose
        /// the next attack.
        /// </summary>
        private IMonsterActionSelector<Belphegor> _actionSelector;
        public IMonsterActionSelector<Belphegor> ActionSelector => _actionSelector;

        /// <summary>
        /// Tracks the coroutines that attack sequences start, so that HIT, death and attack cleanup
        /// can stop all of them at once.
        /// </summary>
        private MonsterActionCoroutineRegistry<Belphegor> _coroutineRegistry;

        /// <summary>
        /// Returns true only for vectors pointing toward positive x; a vector with x of zero gives
        /// false.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x > 0;
        }
        
        /// <summary>
        /// Set while a flip RPC is in flight. Further flip calls skip sending duplicates until the
        /// RPC clears it.
        /// </summary>
        private bool _isVfxSpriteRendererSynchronizing;
        /// <summary>
        /// Set by ChaseAction when it hands over to an attack, and consumed by IdleAction to allow
        /// one chance of backing off.
        /// </summary>
        private bool _wasAttack;
        /// <summary>
        /// Flips the body through the base class first, then mirrors the effect sprite by RPC only
        /// when its current flip differs. For example, if the body flips to true while the effect
        /// is still false, one RPC is sent; another call with true before that RPC lands is skipped
        /// by the flag.
        /// </summary>
        public override void SynchronizeSpriteFlip(bool flip)
        {
            base.SynchronizeSpriteFlip(flip);

            if(_isVfxSpriteRendererSynchronizing)
                return;

            var previousFlip = _vfxSpriteRenderer.flipX;
            if(flip == previousFlip)
                return;

            _isVfxSpriteRendererSynchronizing = true;
            SynchronizeVfxSpriteFlipRpc(flip);
        }

        /// <summary>
        /// Registers every action under the name it passes to its base constructor. Other code
        /// looks actions up through GetAction or SafeUpdateAction with strings such as "IDLE" or
        /// "GROGGY", so a changed name must be matched at every lookup.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<IMonsterAction> GetMonsterActions()
        {
            return new System.Collections.Generic.List<IMonsterAction>
            {
                new IdleAction(this),
                new HitAction(this),
                new BackDashAction(this),
                new GroggyAction(this),
                new ChaseAction(this),
                new SmashAction(this),
                new PunchAction(this),
                new SmashSequenceAction(this),
                new PunchSequenceAction(this),
                new StarFingerAction(this),
                new PunchStarFingerSequenceAction(this),
                
                new MonsterDeathAction<Belphegor>(this, () =>
                {
                    // On death, cancels any attack event coroutines still running so that no
                    // further hits or lunges fire.
                    _coroutineRegistry.StopAllCoroutines();
                }, InvokeDeathEvent)
            };
        }

        protected override void Awake()
        {
            // Profile is read only after base.Awake has run. The gauges are created here so they
            // exist before Start subscribes to them.
            base.Awake();
            
            _vfxAnimationSynchronizer.AssertNotNull();
            
            // Seeds both gauges from the profile; the refill coroutines and GroggyAction later
            // reset them to these same profile values.
            _groggyPoint = NetworkVariableProvider.CreateEveryoneReadonly(Profile.GroggyPoint);
            _groggyRecoveryDuration = NetworkVariableProvider.CreateEveryoneReadonly(Profile.GroggyRecoveryDuration);

            // The selector tree is built here once and reused for every choice made during the
            // fight.
            _actionSelector = new AttackActionSelector();
            _coroutineRegistry = new MonsterActionCoroutineRegistry<Belphegor>(this);
        }
        
        protected override void Start()
        {
            base.Start();
            
            // Hides the health bar, and on the server only, starts listening for groggy gauge
            // drops; clients never run the groggy logic.
            HealthPointBar.Disable();

            if (IsServer)
            {
                OnGroggyPointChange += OnGroggyPointChanged;
            }
        }

        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // All damage, gauge and hit-effect handling happens on the server only.
            if(!IsServer)
                return;
            
            // Attack data carrying this boss's own id releases the hit lock, before the target
            // check below.
            if(attackData.EntityId == NetworkObjectId)
            {
                UnlockHitLock();
            }

            if(attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                Debug.LogFormat("{0} received attack data: {1}", gameObject.name, attackData.Damage);
                
                // Only attacks that include monsters among their targets reach this line. Damage
                // is rounded up, so 12.2 damage takes 13 health.
                HealthPoint -= (int)Mathf.Ceil(attackData.Damage);
                
                // Stop recovering staggard points
                if(CurrentAction.Name != "GROGGY" && attackData.Damage * attackData.StaggerCoefficient > 0)
                {
                    // A hit during GROGGY still costs health but leaves both gauges and their
                    // timers alone. StopCoroutine leaves these fields set; the groggy write below
                    // then triggers OnGroggyPointChanged, which restarts the timer while the gauge
                    // stays above zero.
                    if(_groggyRecoveryCoroutine is not null)
                        StopCoroutine(_groggyRecoveryCoroutine);
                    
                    if(_staggerRecoveryCoroutine is not null)
                        StopCoroutine(_staggerRecoveryCoroutine);
                    
                    // Damage 20 with StaggerCoefficient 0.5 removes 10 from both gauges. A hit
                    // with a coefficient of 0 skips this block, so the gauges and their running
                    // timers are left untouched.
                    GroggyPoint -= attackData.Damage * attackData.StaggerCoefficient;
                    // This drop triggers OnStaggerPointChanged, which restarts the stagger refill
                    // and may switch to HIT.
                    StaggerPoint -= attackData.Damage * attackData.StaggerCoefficient;
                }
                
                // A sound is synchronized only when the attack names a path.
                if(!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                    SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);

                // Hit effects spawn for every monster-targeted attack, even when stagger damage is
                // zero.
                SpawnHitVfxEffectsRpc(attackData);
            }
        }

        /// <summary>
        /// Reacts only to drops on the server. Each drop restarts the refill timer, so the gauge
        /// refills StaggerRecoveryDuration seconds after the last hit. The refill itself is a rise,
        /// so it returns early here.
        /// </summary>
        protected override void OnStaggerPointChanged(float previousValue, float newValue)
        {
            if(!IsServer)
                return;
            
            var pointDifference = newValue - previousValue;
            if(pointDifference >= 0)
                return;
            
            if(_staggerRecoveryCoroutine is not null)
            {
                StopCoroutine(_staggerRecoveryCoroutine);
            }
            _staggerRecoveryCoroutine = StartCoroutine(DoRecoverStaggerPoint());

            // Switches to HIT only when the base reports the boss as staggered and the hit lock
            // isn't held.
            if(InStagger && !IsHitLocked)
            {
                SafeUpdateAction(GetAction("HIT"));
            }
        }
        
        /// <summary>
        /// Handles a drop in one of three ways. With the gauge still positive and a timer held, the
        /// timer is restarted. With the gauge at zero or below, the boss switches to GROGGY. In
        /// either case a fresh timer starts when none is held. Example with a profile value of 100:
        /// a 30 hit leaves 70 and restarts the timer; a later 80 hit leaves -10 and enters GROGGY.
        /// </summary>
        private void OnGroggyPointChanged(float previousValue, float newValue)
        {
            if(!IsServer)
                return;

            if(newValue - previousValue >= 0)
                return;

            if(_groggyRecoveryCoroutine is not null && GroggyPoint > 0)
            {
                // Restart recovering coroutine.
                StopCoroutine(_groggyRecoveryCoroutine);
                _groggyRecoveryCoroutine = null;
            }
            else if(GroggyPoint <= 0)
            {
                // Activate groggy!
                SafeUpdateAction("GROGGY");
            }

            // Clearing the handle in the first branch guarantees this restart; after the GROGGY
            // branch, a refill starts only if no handle was held.
            if(_groggyRecoveryCoroutine is null)
            {
                Debug.Log("Start Groggy recovery");
                _groggyRecoveryCoroutine = StartCoroutine(DoRecoverGroggyPoint());
            }
        }
        
        /// <summary>
        /// Server only. Entering phase 2 multiplies AttackPoint by 1.3, so 10 becomes 13. The check
        /// runs on each change into a phase of 2 or above, so any later return to phase 2 from a
        /// lower phase multiplies again.
        /// </summary>
        private void OnPhaseChanged(int currentPhase)
        {
            if(!IsServer)
                return;

            if(currentPhase >= 2)
            {
                AttackPoint *= 1.3f;
            }
        }

        private System.Collections.IEnumerator MoveForwardToTargetAsync(float duration)
        {
            // Shorthand for moving toward the target at scale 1.
            return MoveForwardToTargetAsync(1f, duration);
        }

        /// <summary>
        /// Has no yield, so the nearest champion within ChaseRange is looked up when this is
        /// called, and the returned routine heads along that fixed direction. With no champion in
        /// range, it moves along the current forward instead.
        /// </summary>
        private System.Collections.IEnumerator MoveForwardToTargetAsync(float scale, float duration)
        {
            var target = MonsterUtility.GetNearestChampion(this, ChaseRange);
            if(target != null)
            {
                var direction = (target.transform.position - transform.position).normalized;
                return MoveAsync(direction, scale, duration);
            }
            
            return MoveForwardAsync(scale, duration);
        }

        private System.Collections.IEnumerator DoRecoverStaggerPoint()
        {
            // Waits StaggerRecoveryDuration, refills the gauge to the profile value, then clears
            // its handle. The refill is a rise, so OnStaggerPointChanged ignores it.
            yield return new WaitForSeconds(StaggerRecoveryDuration);
            StaggerPoint = Profile.StaggerPoint;
            _staggerRecoveryCoroutine = null;
        }

        private System.Collections.IEnumerator DoRecoverGroggyPoint()
        {
            // Same pattern for the groggy gauge; clearing the handle lets the next drop start a
            // new refill.
            yield return new WaitForSeconds(GroggyRecoveryDuration);
            GroggyPoint = Profile.GroggyPoint;
            _groggyRecoveryCoroutine = null;
        }
        
        
        // RPCs
        [Rpc(SendTo.Everyone, DeferLocal = false)]
        private void SynchronizeVfxSpriteFlipRpc(bool flip)
        {
            // Runs on every peer, the sender included without deferral, and each peer clears its
            // own in-flight flag once the flip is applied.
            _vfxSpriteRenderer.flipX = flip;
            _isVfxSpriteRendererSynchronizing = false;
        }

        /// <summary>
        /// Explicit interface member that exposes the base NetworkObject.
        /// </summary>
        NetworkObject INetworkEntity.NetworkObject => base.NetworkObject;

        #region Action Selectors

        /// <summary>
        /// Phase-driven selection tree. The index returned by each SetSelector function lines up
        /// with the order of its AddAction calls; for example, Random.Range(0, 3) yields 0, 1 or 2
        /// for three entries.
        /// </summary>
        class AttackActionSelector : IMonsterActionSelector<Belphegor>
        {
            private readonly IMonsterActionSelectorNode<Belphegor> _actionSelector;
            
            public AttackActionSelector()
            {
                // Single-attack pool: SMASH, PUNCH or STAR_FINGER with equal odds. It is reused as
                // an entry in the two later phases.
                IMonsterActionSelectorNode<Belphegor> subSelector = MonsterActionSelectorBuilder.WithMultipleSelector<Belphegor>()
                    .AddAction(MonsterActionSelectorBuilder.WithAction("SMASH"))
                    .AddAction(MonsterActionSelectorBuilder.WithAction("PUNCH"))
                    .AddAction(MonsterActionSelectorBuilder.WithAction("STAR_FINGER"))
                    .SetSelector(_ => Random.Range(0, 3))
                    .Build();
                
                // Phase 0 uses only the single pool. Phase 1 takes a chain (SMASHES,
                // PUNCH_STAR_FINGER or PUNCHES) when Random.value is at least 0.6, about 40
                // percent of the time, and otherwise falls back to the single pool.
                _actionSelector = MonsterActionSelectorBuilder.WithMultipleSelector<Belphegor>()
                    .AddAction(subSelector)
                    .AddAction(MonsterActionSelectorBuilder.WithCondition<Belphegor>()
                        .WithTrue(MonsterActionSelectorBuilder.WithMultipleSelector<Belphegor>()
                            .AddAction(MonsterActionSelectorBuilder.WithAction("SMASHES"))
                            .AddAction(MonsterActionSelectorBuilder.WithAction("PUNCH_STAR_FINGER"))
                            .AddAction(MonsterActionSelectorBuilder.WithAction("PUNCHES"))
                            .SetSelector(_ => Random.Range(0, 3))
                            .Build())
                        .WithFalse(subSelector)
                        .Build(_ => Random.value >= 0.6f))
                    .AddAction(MonsterActionSelectorBuilder.WithMultipleSelector<Belphegor>()
                        .AddAction(MonsterActionSelectorBuilder.WithAction("SMASHES"))
                        .AddAction(MonsterActionSelectorBuilder.WithAction("PUNCH_STAR_FINGER"))
                        .AddAction(MonsterActionSelectorBuilder.WithAction("STAR_FINGER"))
                        .AddAction(subSelector)
                        .SetSelector(_ =>
                        {
                            var value = Random.value;
                            // Phase 2 weights: above 0.6 picks SMASHES (about 40 percent), above
                            // 0.3 picks PUNCH_STAR_FINGER (30), above 0.1 picks STAR_FINGER (20),
                            // and anything else uses the single pool (10).
                            return value > 0.6f ? 0 : value > 0.3f ? 1 : value > 0.1f ? 2 : 3;
                        })
                        .Build())
                    .SetSelector(entity =>
                    {
                        // Health as a whole percentage of the profile maximum. For example, 400 of
                        // 1000 gives 40, which is not above 40, so the phase is 2; 900 of 1000
                        // gives 90, phase 0.
                        var healthPercentage = entity.HealthPoint * 100 / entity.Profile.HealthPoint;
                        var phase = healthPercentage > 85 ? 0 : healthPercentage > 40 ? 1 : 2;
                        // Writing Phase here raises OnPhaseChanged, so the attack bonus is applied
                        // as a side effect of choosing an action.
                        entity.Phase = phase;
                        return phase;
                    })
                    .Build();
            }
            
            public IMonsterAction GetNextAction(Belphegor entity)
            {
                // Every call re-evaluates the phase and rolls fresh random numbers.
                return _actionSelector.GetAction(entity);
            }
        }

        #endregion
        
        #region Monster Actions
        
        /// <summary>
        /// Interrupts the boss: halts movement, cancels every registered attack coroutine, plays
        /// hit, and pauses 0.2 seconds before requesting IDLE. Its 98 in the base constructor sits
        /// just below GROGGY's 99.
        /// </summary>
        private class HitAction : BaseMonsterAction<Belphegor>
        {
            public HitAction(Belphegor entity) : base(entity, "HIT", 98, true)
            {
               
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                MonsterUtility.Stop(_entity);
                _entity._coroutineRegistry.StopAllCoroutines();
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit", true);
                yield return new WaitForSeconds(0.2f);
            }
        }
        
        /// <summary>
        /// Faces the nearest champion if there is one, then moves backward in three steps while
        /// dash_back plays. It waits for both to finish and hands over to CHASE.
        /// </summary>
        private class BackDashAction : BaseMonsterAction<Belphegor>
        {
            public BackDashAction(Belphegor entity) : base(entity, "BACK_DASH", 50, true)
            {
               
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction(_entity.GetAction("CHASE"));
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                MonsterUtility.Stop(_entity);
                
                var target = MonsterUtility.GetNearestChampion(_entity, _entity.ChaseRange);
                if(target != null)
                {
                    MonsterUtility.GazeAt(_entity, target);
                }

                // The animation runs as its own coroutine so that movement and animation overlap;
                // yielding it afterwards waits for whatever part of it is still playing.
                var animationCoroutine = _entity.StartCoroutine(_entity.AnimationSynchronizer.StartAnimationAsync("dash_back", true));
                // Backward movement uses negative scales: -1 over 0.1, then -7 over 0.3, then -1
                // over 0.1, with a frame between steps.
                yield return _entity.MoveForwardAsync(-1f, 0.1f);
                yield return new WaitForEndOfFrame();
                yield return _entity.MoveForwardAsync(-7f, 0.3f);
                yield return new WaitForEndOfFrame();
                yield return _entity.MoveForwardAsync(-1f, 0.1f);
                yield return animationCoroutine;
                yield return new WaitForSeconds(0.2f);
            }
        }
        
        /// <summary>
        /// Holds the groggy pose for GroggyRecoveryDuration, then refills both gauges to their
        /// profile values before requesting IDLE. Its 99 is the highest value among these actions.
        /// </summary>
        private class GroggyAction : BaseMonsterAction<Belphegor>
        {
            public GroggyAction(Belphegor entity) : base(entity, "GROGGY", 99, true)
            {
               
            }

            protected override void OnAfterExecute()
            {
                // Recover staggard points.
                _entity.StaggerPoint = _entity.Profile.StaggerPoint;
                _entity.GroggyPoint = _entity.Profile.GroggyPoint;
                
                _entity.SafeUpdateAction("IDLE");
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);

                yield return _entity.AnimationSynchronizer.StartAnimationAsync("idle_to_groggy", true);
                // Uses the same duration as the refill timer started by OnGroggyPointChanged, so
                // both refills happen around the same time.
                yield return new WaitForSeconds(_entity.GroggyRecoveryDuration);
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("groggy_to_idle");
            }
        }

        /// <summary>
        /// Waits until a champion is within ChaseRange, then clears the attack flag and hands over
        /// to CHASE.
        /// </summary>
        private class IdleAction : BaseMonsterAction<Belphegor>
        {
            public IdleAction(Belphegor entity) : base(entity, "IDLE", 0, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity._wasAttack = false;
                _entity.SafeUpdateAction(_entity.GetAction("CHASE"));
            }


            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                var animationSynchronizer = _entity.AnimationSynchronizer;
                MonsterUtility.Stop(_entity);

                // After an attack, there is about a 30 percent chance (a value above 0.7) to
                // request BACK_DASH. The flag is cleared so only one roll happens per attack.
                if(_entity._wasAttack)
                {
                    _entity._wasAttack = false;
                    var random = Random.value;
                    if(random > 0.7f)
                    {
                        _entity.SafeUpdateAction(_entity.GetAction("BACK_DASH"));
                    }
                }
                
                // Polls once per physics step; with no champion in range, IDLE never finishes.
                while(MonsterUtility.GetNearestChampion(_entity, _entity.ChaseRange) == null)
                {
                    yield return new WaitForFixedUpdate();
                }
                animationSynchronizer.ResetTrigger("IDLE");
            }
        }

        /// <summary>
        /// Walks toward the nearest champion. When ChaseAsync reports success through its result,
        /// it picks the next attack, sets _wasAttack, and requests that attack. OnAfterExecute
        /// requests IDLE in both cases.
        /// </summary>
        private class ChaseAction : BaseMonsterAction<Belphegor>
        {
            private readonly NetworkAnimationSynchronizer _animationSynchronizer;


            public ChaseAction(Belphegor entity) : base(entity, "CHASE", 1, true)
            {
                _animationSynchronizer = _entity.AnimationSynchronizer;
            }


            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }


            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                _animationSynchronizer.ResetTrigger("IDLE");
                _animationSynchronizer.SetTrigger("WALK");

                var result = new MonsterUtility.Reference<bool>();
                yield return MonsterUtility.ChaseAsync(_entity, _entity.ChaseRange, _entity.AttackRange, 999f, result);
                if(result.Result)
                {
                    var nextAction = _entity.ActionSelector.GetNextAction(_entity);
                    _entity._wasAttack = true;
                    // Only PUNCHES and STAR_FINGER get an opening clip here. PUNCH and
                    // PUNCH_STAR_FINGER play idle_to_punch4 inside their own actions, and SMASH
                    // and SMASHES start straight into smash1.
                    switch(nextAction.Name)
                    {
                        case "PUNCHES":
                        {
                            yield return _entity.AnimationSynchronizer.StartAnimationAsync("idle_to_punch");
                        }
                            break;
                        case "STAR_FINGER":
                        {
                            yield return _entity.AnimationSynchronizer.StartAnimationAsync("idle_to_starfinger");
                        }
                            break;
                    }

                    MonsterUtility.Stop(_entity);
                    _entity.SafeUpdateAction(nextAction);
                }
            }
        }

        /// <summary>
        /// Single smash. It waits on the cooldown and for a target within ChaseRange, then plays
        /// smash1 and smash1_to_idle with one rectangular hit at event time 0.8 dealing AttackPoint
        /// damage.
        /// </summary>
        private class SmashAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
            
            public SmashAction(Belphegor entity) : base(entity, "SMASH", 2, true)
            {
               
            }

            protected override void OnAfterExecute()
            {
                // _coroutine stays set after a normal finish, so this cleanup also runs then,
                // stopping registered event coroutines that may still be moving the boss.
                if(_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);
                
                // Wait until cooldown is end.
                yield return _entity.AwaitAttackCooldown();
                
                // Wait until the target is in range.
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // Storing the handle while yielding it lets OnAfterExecute stop the sequence and
                // its registered events.
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("smash1", "smash1_to_idle")
                    .AddEvent(0.8f, _entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.RectangleRangeAttack,
                        Position = new Vector3(2.5f, 0),
                        Scale = new Vector2(3.75f, 3),
                        Damage = _entity.AttackPoint,
                        Delay = 0.2f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    }))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }

        /// <summary>
        /// Single punch4 strike. It lunges toward the target at event time 0, and at 0.4 it hits
        /// and steps forward together.
        /// </summary>
        private class PunchAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
            private IMonsterAction _nextAction;

            public PunchAction(Belphegor entity) : base(entity, "PUNCH", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                // Falls back to IDLE when no follow-up was chosen, and clears the choice so the
                // next run starts empty.
                _entity.SafeUpdateAction(_nextAction ?? _entity.GetAction("IDLE"));
                _nextAction = null;
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);

                // Wait until cooldown is end.
                yield return _entity.AwaitAttackCooldown();

                // Wait until the target is in range.
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.AttackRange);

                yield return _entity.AnimationSynchronizer.StartAnimationAsync("idle_to_punch4");
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch4")
                    .AddEvent(0f, e => e.MoveForwardToTargetAsync(1.25f, 0.1f))
                    .AddEvent(0.4f, e => e.Attack(_entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.4f, e => e.MoveForwardAsync(2f, 0.15f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                // When a champion is still within AttackRange, the next attack is chosen now. Only
                // STAR_FINGER gets the direct transition clip, but any chosen action is still
                // handed over by OnAfterExecute instead of IDLE.
                if (MonsterUtility.GetNearestChampion(_entity, _entity.AttackRange) != null)
                {
                    _nextAction = _entity.ActionSelector.GetNextAction(_entity);
                    if (_nextAction.Name == "STAR_FINGER")
                    {
                        yield return _entity.AnimationSynchronizer.StartAnimationAsync("punch4_to_starfinger");
                        yield break;
                    }
                }
                
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("punch4_to_idle");
            }
        }

        /// <summary>
        /// Three-part chain at 1.5 times AttackPoint: smash1, smash2, then smash3, which holds two
        /// hits with moves toward the target between them.
        /// </summary>
        private class SmashSequenceAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
            private IMonsterAction _nextAction;
                
            public SmashSequenceAction(Belphegor entity) : base(entity, "SMASHES", 2, true)
            {
                    
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.SafeUpdateAction(_nextAction ?? _entity.GetAction("IDLE"));
                _nextAction = null;
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);
                   
                // Wait until cooldown is end.
                yield return _entity.AwaitAttackCooldown();
                   
                // Wait until the target is in range.
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.AttackRange);

                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("smash1")
                    .AddEvent(0.8f, e => e.Attack(e.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.RectangleRangeAttack,
                        Position = new Vector3(2.5f, 0),
                        Scale = new Vector2(3.75f, 3),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
                // Short pause between the first and second smash.
                yield return new WaitForSeconds(0.2f);

                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("smash2")
                    .AddEvent(0.6f, e =>
                    {
                        // Mirrors the hit area's x scale to match facing: a forward vector with
                        // negative x gives -5, otherwise 5.
                        var scale = e.GetForwardVector().x < 0 ? new Vector2(-5, 5f) : new Vector2(5, 5f);
                        e.Attack(e.CreateAttackData(new AttackDataOptions
                        {
                            SpriteType = 2,
                            Position = Vector2.zero,
                            Scale = scale,
                            Damage = _entity.AttackPoint * 1.5f,
                            Type = AttackDataType.Single,
                            Targets = AttackTargets.Champion,
                            Duration = 0.1f
                        }));
                    })
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                // The effect animation is started without being awaited so it plays alongside
                // smash3.
                _entity._vfxAnimationSynchronizer.StartAnimationCoroutine("smash3_vfx");
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("smash3")
                    .AddEvent(0.1f, e => e.MoveForwardToTargetAsync(1f, 0.6f))
                    .AddEvent(0.7f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(2.25f, 0),
                        Scale = new Vector2(3, 3),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.7f, e => e.MoveForwardAsync(1.5f, 0.4f))
                    .AddEvent(1.2f, e => e.MoveForwardToTargetAsync(4f, 0.4f))
                    .AddEvent(1.7f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(2.25f, 0),
                        Scale = new Vector2(6f, 4f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                // Same follow-up rule as PUNCH, but here the direct transition clip is for
                // PUNCHES.
                if (MonsterUtility.GetNearestChampion(_entity, _entity.AttackRange) != null)
                {
                    _nextAction = _entity.ActionSelector.GetNextAction(_entity);
                    if (_nextAction.Name == "PUNCHES")
                    {
                        yield return _entity.AnimationSynchronizer.StartAnimationAsync("smash3_to_punch");
                        yield break;
                    }
                }
                
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("smash3_to_idle");
            }
        }

        /// <summary>
        /// Four-punch chain at 1.5 times AttackPoint. Punches 1 to 3 lunge toward the nearest
        /// champion around each hit, while punch4 moves along the current facing instead.
        /// </summary>
        private class PunchSequenceAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
            private IMonsterAction _nextAction;
                
            public PunchSequenceAction(Belphegor entity) : base(entity, "PUNCHES", 2, true)
            {
                    
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.SafeUpdateAction(_nextAction ?? _entity.GetAction("IDLE"));
                _nextAction = null;
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);
                   
                // Wait until cooldown is end.
                yield return _entity.AwaitAttackCooldown();
                
                // Wait until the target is in range.
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.AttackRange);

                _entity.AnimationSynchronizer.ResetTrigger("IDLE");
                _entity.AnimationSynchronizer.SetTrigger("PUNCH");

                var result = new MonsterUtility.Reference<bool>();
                // The sleep runs in parallel with the chase, so this step lasts at least 0.2
                // seconds and until ChaseAsync ends.
                var sleepCoroutine = _entity.StartCoroutine(SleepAsync(0.2f));
                yield return MonsterUtility.ChaseAsync(_entity, 4f, _entity.ChaseRange, _entity.AttackRange, 999f, result);
                yield return sleepCoroutine;

                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch1")
                    .AddEvent(0f, e => e.MoveForwardToTargetAsync(3f, 0.2f))
                    .AddEvent(0.4f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(0.5f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.6f, e => e.MoveForwardToTargetAsync(2f, 0.2f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
                // Punches 2 and 3 share the same effect clip, started without waiting.
                _entity._vfxAnimationSynchronizer.StartAnimationCoroutine("punch2,3_vfx");
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch2")
                    .AddEvent(0f, e => e.MoveForwardToTargetAsync(2f, 0.2f))
                    .AddEvent(0.2f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(0.5f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.4f, e => e.MoveForwardToTargetAsync(2f, 0.2f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
                _entity._vfxAnimationSynchronizer.StartAnimationCoroutine("punch2,3_vfx");
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch3")
                    .AddEvent(0f, e => e.MoveForwardToTargetAsync(2f, 0.2f))
                    .AddEvent(0.2f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(0.5f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.4f, e => e.MoveForwardToTargetAsync(2f, 0.2f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch4")
                    .AddEvent(0f, e => e.MoveForwardAsync(2f, 0.3f))
                    .AddEvent(0.4f, e => e.Attack(e.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.4f, e => e.MoveForwardAsync(1.25f, 0.15f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                // Same follow-up rule as PUNCH: any chosen action runs next, and STAR_FINGER also
                // gets the direct transition clip.
                if (MonsterUtility.GetNearestChampion(_entity, _entity.AttackRange) != null)
                {
                    _nextAction = _entity.ActionSelector.GetNextAction(_entity);
                    if (_nextAction.Name == "STAR_FINGER")
                    {
                        yield return _entity.AnimationSynchronizer.StartAnimationAsync("punch4_to_starfinger");
                        yield break;
                    }
                }
                
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("punch4_to_idle");
            }

            /// <summary>
            /// A plain delay wrapped as a routine so it can be started as its own coroutine.
            /// </summary>
            private static System.Collections.IEnumerator SleepAsync(float duration)
            {
                yield return new WaitForSeconds(duration);
            }
        }

        /// <summary>
        /// Long, thin rectangular strike at event time 1.1. Unlike the other attacks it does not
        /// await AwaitAttackCooldown; it only waits for a target within AttackRange.
        /// </summary>
        private class StarFingerAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
            public StarFingerAction(Belphegor entity) : base(entity, "STAR_FINGER", 2, true)
            {
                
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                MonsterUtility.Stop(_entity);
                
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.AttackRange);
                
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("starfinger", "starfinger_to_idle")
                    .AddEvent(1.1f, _entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.RectangleRangeAttack,
                        Position = new Vector3(3.25f, 0),
                        Scale = new Vector2(6, 1),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    }))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
        
        /// <summary>
        /// Fixed pair: punch4 ending in punch4_to_starfinger, then starfinger, both at AttackPoint
        /// damage, then IDLE. This action never chooses a follow-up.
        /// </summary>
        private class PunchStarFingerSequenceAction : BaseMonsterAction<Belphegor>
        {
            private Coroutine _coroutine;
                
            public PunchStarFingerSequenceAction(Belphegor entity) : base(entity, "PUNCH_STAR_FINGER", 2, true)
            {
                    
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine is not null)
                {
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }

            protected override System.Collections.IEnumerator ExecuteAsyncInternal()
            {
                // Stop sprite flipping & move.
                MonsterUtility.Stop(_entity);
                   
                // Wait until cooldown is end.
                yield return _entity.AwaitAttackCooldown();
                   
                // Wait until the target is in range.
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.AttackRange);

                yield return _entity.AnimationSynchronizer.StartAnimationAsync("idle_to_punch4");
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("punch4", "punch4_to_starfinger")
                    .AddEvent(0f, e => e.MoveForwardToTargetAsync(1.25f, 0.1f))
                    .AddEvent(0.4f, e => e.Attack(_entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1f, 0),
                        Scale = new Vector2(4f, 4f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    })))
                    .AddEvent(0.4f, e => e.MoveForwardAsync(1.25f, 0.15f))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
                // Reassigning _coroutine leaves OnAfterExecute holding only the latest sequence
                // handle; the registry stop covers events left over from the first sequence.
                yield return _coroutine = new MonsterAttackActionSequence<Belphegor>("starfinger", "starfinger_to_idle")
                    .AddEvent(1.1f, _entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.RectangleRangeAttack,
                        Position = new Vector3(3.25f, 0),
                        Scale = new Vector2(6, 1),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f
                    }))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
        #endregion
    }
}
