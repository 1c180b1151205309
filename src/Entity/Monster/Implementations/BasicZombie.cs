/*
 * Drives a zombie monster through named actions. IDLE waits for a champion within chase range.
 * CHASE follows the champion, then hands off to one of two attacks picked by a rotation selector,
 * or walks back to where the zombie stood at Awake. Each attack waits for the cooldown and then
 * plays a timed attack sequence. HIT and the death action stop whatever attack coroutines are
 * registered in the shared coroutine registry. Actions switch by string keys passed to
 * SafeUpdateAction or InterruptUpdateAction, so each key must match the name an action gives its
 * base constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Entity.Animation;
using Obriren.Entity.Items;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using Debug = UnityEngine.Debug;
 
namespace Obriren.Entity.Monster.Implementations {
 
    [RequireComponent(typeof(NetworkRigidbody))]
    [DisallowMultipleComponent]
    public sealed class BasicZombie : BaseMonster, IMonster, INetworkEntity {
        
        /// <summary>
        /// Captured from the transform in Awake, before base setup runs; ChaseAction walks back
        /// here when a chase ends without success.
        /// </summary>
        public Vector3 SpawnPosition {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _spawnPosition;
        }
        
        /// <summary>
        /// Both come from serialized fields that the Inspector keeps at 0.01 or more; IdleAction
        /// polls with ChaseRange, and ChaseAsync receives both.
        /// </summary>
        public float ChaseRange => _chaseRange;
        public float AttackRange => _attackRange;
 
        /// <summary>
        /// The registry is created after base.Awake and is dereferenced by HIT, both attacks and
        /// the death callback, so it must exist before any of them runs.
        /// </summary>
        protected override void Awake() {
            _spawnPosition = transform.position;
            base.Awake();
 
            _coroutineRegistry = new MonsterActionCoroutineRegistry<BasicZombie>(this);
        }
 
        /// <summary>
        /// True only for a vector pointing left: (-1, 0, 0) gives true, while (1, 0, 0) and a zero
        /// x give false.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector) {
            return vector.x < 0f;
        }
 
        /// <summary>
        /// Each action is bound to this zombie; the death action also gets a cleanup callback and
        /// InvokeDeathEvent.
        /// </summary>
        protected override IEnumerable<IMonsterAction> GetMonsterActions() {
            return new List<IMonsterAction> {
                new IdleAction(this),
                new ChaseAction(this),
                new HitAction(this),
                new Attack1Action(this),
                new Attack2Action(this),
                new MonsterDeathAction<BasicZombie>(this, () => {
                    // Cancels the attack event coroutines registered last so no queued hit lands
                    // after death; the IsServer check means loot is dropped on the server alone.
                    _coroutineRegistry.StopAllCoroutines();
                    if (IsServer) {
                        NetworkItemEntitySpawnerExtended.Instance.DropMonsterLoot(transform.position, 0.2f, 1);
                    }
                }, InvokeDeathEvent)
            };
        }
 
        /// <summary>
        /// Wraps a rotation node over ATTACK1 and ATTACK2; ChaseAction asks it for the next attack
        /// after a successful chase.
        /// </summary>
        private sealed class AttackActionSelector : IMonsterActionSelector<BasicZombie> {
            public IMonsterAction GetNextAction(BasicZombie entity) {
                return _actionSelector.GetAction(entity);
            }
 
            /// <summary>
            /// Built once per selector instance; Build throws at construction if the start index is
            /// not inside the two added actions.
            /// </summary>
            private readonly IMonsterActionSelectorNode<BasicZombie> _actionSelector = MonsterActionSelectorBuilder.WithRotationSelector<BasicZombie>()
                .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK1"))
                .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK2"))
                .Build();
        }
 
        /// <summary>
        /// One selector per zombie, so any rotation position the node keeps is not shared with
        /// other zombies.
        /// </summary>
        private readonly AttackActionSelector _actionSelector = new AttackActionSelector();
 
        private sealed class IdleAction : BaseMonsterAction<BasicZombie> {
            
            public IdleAction(BasicZombie entity) : base(entity, "IDLE", 0, true) {
            }
            
            protected override void OnAfterExecute() {
                _entity.SafeUpdateAction("CHASE");
            }
 
            /// <summary>
            /// Halts movement, then checks once per physics step until a champion is within
            /// ChaseRange; while none is near, the loop keeps waiting.
            /// </summary>
            protected override IEnumerator ExecuteAsyncInternal() {
                _entity.Stop(true);
                while (_entity.GetNearestChampion(_entity.ChaseRange) == null) {
                    yield return new WaitForFixedUpdate();
                }
            }
        }
        
        private sealed class ChaseAction : BaseMonsterAction<BasicZombie> {
            
            public ChaseAction(BasicZombie entity) : base(entity, "CHASE", 1, true) {
                _animationSynchronizer = _entity.AnimationSynchronizer;
            }
            
            /// <summary>
            /// Stops movement and goes back to IDLE, which checks again for a nearby champion.
            /// </summary>
            protected override void OnAfterExecute() {
                _entity.Stop(true);
                _entity.SafeUpdateAction("IDLE");
            }
 
            protected override IEnumerator ExecuteAsyncInternal() {
                // Clears any pending IDLE trigger so the animator moves to WALK rather than back
                // to idle.
                _animationSynchronizer.ResetTrigger("IDLE");
                _animationSynchronizer.SetTrigger("WALK");
                // ChaseAsync writes its outcome into this shared reference, because a coroutine
                // cannot return a value.
                Obriren.Entity.Monster.Implementations.MonsterUtility.Reference<bool> result = new MonsterUtility.Reference<bool>();
                yield return _entity.ChaseAsync(_entity.ChaseRange, _entity.AttackRange, 5f, result);
 
                // On success the zombie switches straight to the attack chosen by the selector and
                // skips the walk home.
                if (result.Result) {
                    _entity.SafeUpdateAction(_entity._actionSelector.GetNextAction(_entity));
                    yield break;
                }
                
                Debug.LogFormat("Move to spawn position: {0}", _entity.SpawnPosition);
                // Without success the zombie walks back to the position recorded in Awake.
                yield return _entity.MovePositionAsync(_entity.SpawnPosition);
            }
            
            private readonly NetworkAnimationSynchronizer _animationSynchronizer;
        }
        
        private sealed class HitAction : BaseMonsterAction<BasicZombie> {
            
            public HitAction(BasicZombie entity) : base(entity, "HIT", 99, true) {
            }
            
            protected override void OnAfterExecute() {
                _entity.SafeUpdateAction("IDLE");
            }
 
            protected override IEnumerator ExecuteAsyncInternal() {
                _entity.Stop(true);
                // Stops movement and cancels any running attack events, so a queued hit does not
                // land while the hit reaction plays.
                _entity._coroutineRegistry.StopAllCoroutines();
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit", true);
                // Holds an extra 0.5 s after the hit animation before IDLE is requested.
                yield return new WaitForSeconds(0.5f);
            }
        }
        
        private sealed class Attack1Action : BaseMonsterAction<BasicZombie> {
            
            public Attack1Action(BasicZombie entity) : base(entity, "ATTACK1", 2, true) {
            }
            
            /// <summary>
            /// Stops the attack sequence if it is still running, then forces IDLE through
            /// InterruptUpdateAction.
            /// </summary>
            protected override void OnAfterExecute() {
                if (_coroutine != null) {
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.InterruptUpdateAction("IDLE");
            }
 
            protected override IEnumerator ExecuteAsyncInternal() {
                _entity.Stop(true);
                
                yield return _entity.AwaitAttackCooldown();
                
                // One damage event timed to 0.57 s into attack01, hitting a single champion at
                // offset (0.5, 0, 0) for the zombie's AttackPoint.
                var sequence = new MonsterAttackActionSequence<BasicZombie>("attack01")
                    .AddEvent(0.57f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackSpriteType.Hit,
                        Position = new Vector3(0.5f, 0, 0),
                        Scale = new Vector2(0.5f, 0.5f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                        IsLocal = true
                    }, true));
 
                // Assigns and yields in one step, so the action waits for the whole sequence, and
                // OnAfterExecute can stop it through _coroutine.
                yield return _coroutine = sequence.StartCoroutine(_entity, _entity._coroutineRegistry);
            }
 
            private Coroutine _coroutine;
        }
        
        private sealed class Attack2Action : BaseMonsterAction<BasicZombie> {
            
            public Attack2Action(BasicZombie entity) : base(entity, "ATTACK2", 2, true) {
            }
            
            protected override void OnAfterExecute() {
                if (_coroutine != null) {
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                _entity.InterruptUpdateAction("IDLE");
            }
            
            protected override IEnumerator ExecuteAsyncInternal() {
                _entity.Stop(true);
                
                yield return _entity.AwaitAttackCooldown();
                
                // Both events start together, timed from the start of the sequence: the 0.2
                // forward move begins at 0.5 s, before the attack event timed to 0.7 s.
                var sequence = new MonsterAttackActionSequence<BasicZombie>("attack02")
                    .AddEvent(0.7f, _entity.CreateAttackData(new AttackDataOptions()
                              {
                                  SpriteType = AttackSpriteType.Hit,
                                  Position = new Vector3(0.5f, 0, 0),
                                  Scale = new Vector2(0.5f, 0.5f),
                                  Damage = _entity.AttackPoint,
                                  Type = AttackDataType.Single,
                                  Targets = AttackTargets.Champion,
                                  Duration = 0.1f,
                                  IsLocal = true
                              }, true))
                    .AddEvent(0.5f, (e) => e.MoveForwardAsync(0.2f));
 
                yield return _coroutine = sequence.StartCoroutine(_entity, _entity._coroutineRegistry);
            }
 
            private Coroutine _coroutine;
        }
 
        /// <summary>
        /// Shared with each attack sequence, which registers its event coroutines here and replaces
        /// the previous set.
        /// </summary>
        private MonsterActionCoroutineRegistry<BasicZombie> _coroutineRegistry;
        
        [SerializeField]
        [Min(0.01f)]
        private float _chaseRange;
        [SerializeField]
        [Min(0.01f)]
        private float _attackRange;
        /// <summary>
        /// Set in Awake, not serialized.
        /// </summary>
        private Vector3 _spawnPosition;
    }
}
