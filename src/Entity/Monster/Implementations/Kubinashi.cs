/*
 * Drives a networked boss monster as a set of named actions. Idle waits for a champion in chase
 * range, and chase closes to attack range, then asks a phase-based selector for the next attack.
 * Each attack runs a timed sequence of moves and hitboxes before handing back to idle. Health
 * percentage picks the phase, and a phase change on the server raises attack power and requests
 * the jump strike. Every attack sequence registers its coroutines in one shared registry, which
 * hit, death and the end of each attack clear so pending hitboxes do not fire late.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obriren.Entity.Items;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkRigidbody))]
    public sealed class Kubinashi : BaseBossMonster, IActionSelectableMonster<Kubinashi>
    {
        /// <summary>
        /// Radius passed to idle detection, to ChaseAsync and to PrepareAttackAsync; the attribute
        /// keeps the inspector value at 0.01 or above.
        /// </summary>
        [Min(0.01f)]
        [SerializeField]
        private float _chaseRange;

        /// <summary>
        /// Distance passed to ChaseAsync alongside the chase range; also kept at 0.01 or above in
        /// the inspector.
        /// </summary>
        [Min(0.01f)]
        [SerializeField]
        private float _attackRange;

        /// <summary>
        /// Backing value for Phase, serialized so it shows in the inspector; the attack selector
        /// rewrites it every time it picks an action.
        /// </summary>
        [SerializeField]
        private int _phase;

        [SerializeField]
        private bool _inStagger;

        /// <summary>
        /// Captured on network spawn; the chase action walks back here when ChaseAsync reports
        /// failure.
        /// </summary>
        private Vector3 _spawnPosition;

        private IMonsterActionSelector<Kubinashi> _actionSelector;

        /// <summary>
        /// Collects the coroutines started by attack sequences, with capacity 32 set in Awake;
        /// clearing it cancels every pending timed event at once.
        /// </summary>
        private MonsterActionCoroutineRegistry<Kubinashi> _coroutineRegistry;

        public float ChaseRange => _chaseRange;

        public float AttackRange => _attackRange;

        /// <summary>
        /// Assigning the current value again does nothing, and only a real change calls
        /// OnPhaseChanged. The selector reassigns the phase on every pick, so this is what keeps
        /// the 1.3x attack boost from stacking.
        /// </summary>
        public int Phase
        {
            get
            {
                return _phase;
            }

            set
            {
                var previousPhase = _phase;
                _phase = value;
                if (previousPhase != _phase)
                {
                    OnPhaseChanged(_phase);
                }
            }
        }

        public IMonsterActionSelector<Kubinashi> ActionSelector => _actionSelector;

        /// <summary>
        /// The spawn point is recorded before base.OnNetworkSpawn runs, so it is already set for
        /// anything the base does on spawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _spawnPosition = transform.position;
            base.OnNetworkSpawn();
        }

        /// <summary>
        /// Returns true only for a strictly positive x; a zero x counts as not forward.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x > 0.0f;
        }

        /// <summary>
        /// Death's beforeAction reads _coroutineRegistry when it runs, not when this list is built.
        /// Loot is dropped only on the server, with chance 1.0 and at most 2 items, and
        /// InvokeDeathEvent is passed as the hook run just before despawn.
        /// </summary>
        protected override IEnumerable<IMonsterAction> GetMonsterActions()
        {
            var actions = new List<IMonsterAction>();

            actions.Add(new IdleAction(this));
            actions.Add(new HitAction(this));
            actions.Add(new ChaseAction(this));
            actions.Add(new JumpStrikeAction(this));
            actions.Add(new Attack1Action(this));
            actions.Add(new Attack2Action(this));
            actions.Add(new Combo1Action(this));
            actions.Add(new Combo2Action(this));
            actions.Add(new BloodAction(this));
            actions.Add(new MonsterDeathAction<Kubinashi>(this, beforeAction: () =>
            {
                _coroutineRegistry.StopAllCoroutines();

                if (IsServer)
                {
                    NetworkItemEntitySpawnerExtended.Instance.DropMonsterLoot(transform.position, dropChance: 1.0f, maxItems: 2);
                }
            }, beforeDespawn: InvokeDeathEvent));

            return actions;
        }

        /// <summary>
        /// The selector and registry are created after base.Awake; every attack action, the hit
        /// action and the death hook dereference the registry.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _actionSelector = new AttackActionSelector();
            _coroutineRegistry = new MonsterActionCoroutineRegistry<Kubinashi>(this, capacity: 32);
        }

        protected override void Start()
        {
            base.Start();
            HealthPointBar.Disable();
        }

        /// <summary>
        /// Runs on every phase change but acts only on the server. Reaching phase 2 multiplies
        /// AttackPoint by 1.3 once, e.g. 20 becomes 26. Any change, including 0 to 1, requests
        /// JUMP_STRIKE. The selector sets Phase inside GetNextAction, so this request is made
        /// before ChaseAction requests the chosen attack.
        /// </summary>
        private void OnPhaseChanged(int currentPhase)
        {
            if (!IsServer) { return; }

            if (currentPhase >= 2)
            {
                AttackPoint *= 1.3f;
            }

            SafeUpdateAction(GetAction("JUMP_STRIKE"));
        }

        /// <summary>
        /// Picks the next attack from a tree: the root chooses a branch by phase, and that branch
        /// chooses the attack.
        /// </summary>
        private sealed class AttackActionSelector : IMonsterActionSelector<Kubinashi>
        {
            private readonly IMonsterActionSelectorNode<Kubinashi> _actionSelector;

            public AttackActionSelector()
            {
                // Rotation between the two single attacks. This same instance fills several slots
                // below, so any state it keeps is shared across those slots and across phases 0
                // and 1.
                var singleAttackNode = MonsterActionSelectorBuilder.WithRotationSelector()
                    .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK1"))
                    .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK2"))
                    .Build();

                var comboNode = MonsterActionSelectorBuilder.WithRotationSelector()
                    .AddAction(MonsterActionSelectorBuilder.WithAction("COMBO1"))
                    .AddAction(MonsterActionSelectorBuilder.WithAction("COMBO2"))
                    .Build();

                // Phase 0 has five slots: three single attacks, then BLOOD, then a combo. Phase 1
                // has four slots with the combo before BLOOD. Phase 2 picks evenly among single,
                // combo and BLOOD, because the int overload of Random.Range excludes its upper
                // bound of 3.
                _actionSelector = MonsterActionSelectorBuilder.WithMultipleSelector<Kubinashi>()
                    .AddAction(MonsterActionSelectorBuilder
                        .WithRotationSelector<Kubinashi>()
                        .AddAction(singleAttackNode)
                        .AddAction(singleAttackNode)
                        .AddAction(singleAttackNode)
                        .AddAction(MonsterActionSelectorBuilder.WithAction("BLOOD"))
                        .AddAction(comboNode)
                        .Build())
                    .AddAction(MonsterActionSelectorBuilder
                        .WithRotationSelector<Kubinashi>()
                        .AddAction(singleAttackNode)
                        .AddAction(singleAttackNode)
                        .AddAction(comboNode)
                        .AddAction(MonsterActionSelectorBuilder.WithAction("BLOOD"))
                        .Build())
                    .AddAction(MonsterActionSelectorBuilder
                        .WithMultipleSelector<Kubinashi>()
                        .AddAction(singleAttackNode)
                        .AddAction(comboNode)
                        .AddAction(MonsterActionSelectorBuilder.WithAction("BLOOD"))
                        .SetSelector(_ => UnityEngine.Random.Range(0, 3))
                        .Build())
                    .SetSelector(entity =>
                    {
                        // Health as a percent of the profile maximum: 75 gives phase 0, 50 gives
                        // 1, and exactly 40 gives 2 because both tests are strictly greater than.
                        // The result indexes the root's three branches, so it must stay within 0
                        // to 2.
                        int phase = (entity.HealthPoint * 100 / entity.Profile.HealthPoint) switch
                        {
                            > 70 => 0,
                            > 40 => 1,
                            _ => 2
                        };

                        // Assigning through the property fires OnPhaseChanged on a change, as a
                        // side effect of choosing an action.
                        entity.Phase = phase;

                        return phase;
                    })
                    .Build();
            }

            /// <summary>
            /// Called by ChaseAction once the target is reached; each call can change Phase.
            /// </summary>
            public IMonsterAction GetNextAction(Kubinashi entity)
            {
                return _actionSelector.GetAction(entity);
            }
        }

        private class IdleAction : BaseMonsterAction<Kubinashi>
        {
            public IdleAction(Kubinashi entity) : base(entity, "IDLE", 0, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("CHASE");
            }

            /// <summary>
            /// Stops the monster, then checks each physics step for a champion within ChaseRange.
            /// Leaving the loop ends the action, and OnAfterExecute moves on to CHASE. While no
            /// champion comes near, the action keeps waiting.
            /// </summary>
            protected override IEnumerator ExecuteAsyncInternal()
            {
                var animationSynchronizer = _entity.AnimationSynchronizer;

                MonsterUtility.Stop(_entity, true);

                while (MonsterUtility.GetNearestChampion(_entity, _entity.ChaseRange) == null)
                {
                    yield return new WaitForFixedUpdate();
                }

                // Animator triggers stay set until consumed, so this clears any pending IDLE
                // before the chase sets WALK.
                animationSynchronizer.ResetTrigger("IDLE");
            }
        }

        private class HitAction : BaseMonsterAction<Kubinashi>
        {
            public HitAction(Kubinashi entity) : base(entity, "HIT", 99, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            /// <summary>
            /// Movement and the registry are stopped first, so hitboxes queued by an interrupted
            /// attack do not land after the hit. It then plays the hit animation and pauses 0.2 s
            /// before OnAfterExecute returns to IDLE.
            /// </summary>
            protected override IEnumerator ExecuteAsyncInternal()
            {
                MonsterUtility.Stop(_entity, true);
                _entity._coroutineRegistry.StopAllCoroutines();

                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit", true);
                yield return new WaitForSeconds(0.2f);
            }
        }

        private class ChaseAction : BaseMonsterAction<Kubinashi>
        {
            private readonly Animation.NetworkAnimationSynchronizer _animationSynchronizer;

            public ChaseAction(Kubinashi entity) : base(entity, "CHASE", 1, true)
            {
                // The synchronizer is cached from the entity at construction and reused on every
                // chase.
                _animationSynchronizer = _entity.AnimationSynchronizer;
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            /// <summary>
            /// ChaseAsync reports through a Reference&lt;bool&gt; because an iterator method cannot
            /// take out parameters. On success the next attack is chosen, the monster halted and
            /// the action switched; otherwise it walks back to the spawn point. Either way
            /// OnAfterExecute then requests IDLE.
            /// </summary>
            protected override IEnumerator ExecuteAsyncInternal()
            {
                _animationSynchronizer.ResetTrigger("IDLE");
                _animationSynchronizer.SetTrigger("WALK");

                var result = new MonsterUtility.Reference<bool>();
                yield return MonsterUtility.ChaseAsync(_entity, _entity.ChaseRange, _entity.AttackRange, 999.0f, result);

                if (result.Result)
                {
                    var action = _entity.ActionSelector.GetNextAction(_entity);

                    MonsterUtility.Stop(_entity, true);
                    _entity.SafeUpdateAction(action);
                }
                else
                {
                    yield return _entity.MovePositionAsync(_entity._spawnPosition);
                }
            }
        }

        private class JumpStrikeAction : BaseMonsterAction<Kubinashi>
        {
            /// <summary>
            /// Requested by OnPhaseChanged on the server; when it ends, OnAfterExecute requests
            /// IDLE.
            /// </summary>
            public JumpStrikeAction(Kubinashi entity) : base(entity, "JUMP_STRIKE", 3, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield break;
            }
        }

        private class Attack1Action : BaseMonsterAction<Kubinashi>
        {
            /// <summary>
            /// The running attack sequence, kept so OnAfterExecute can stop it; set back to null
            /// once stopped.
            /// </summary>
            private Coroutine _coroutine;

            public Attack1Action(Kubinashi entity) : base(entity, "ATTACK1", 2, true)
            {
            }

            /// <summary>
            /// Stops this action's sequence and everything in the registry, then goes to IDLE
            /// through InterruptUpdateAction. Combo2 and BLOOD use SafeUpdateAction here instead.
            /// </summary>
            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _coroutine = null;
                }

                _entity.InterruptUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // Facing is fixed here, after PrepareAttackAsync, by mirroring the x scale: facing
                // left gives (-4, 4), otherwise (4, 4). AttackPoint is also read now, when the
                // options are built, so changes during the swing do not apply.
                var attackScale = _entity.GetForwardVector().x < 0.0f ? new Vector2(-4.0f, 4.0f) : new Vector2(4.0f, 4.0f);
                // Steps forward at 0.7 and spawns the hitbox at 0.8 on the attack01 timeline; the
                // registry receives the sequence's coroutines so they can be cancelled together.
                _coroutine = new MonsterAttackActionSequence<Kubinashi>("attack01")
                    .AddEvent(0.7f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(0.8f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = 10,
                        Position = Vector3.zero,
                        Scale = attackScale,
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                // Waits for the sequence coroutine, so the action lasts exactly as long as its
                // timeline.
                yield return _coroutine;
            }
        }

        private class Attack2Action : BaseMonsterAction<Kubinashi>
        {
            private Coroutine _coroutine;

            public Attack2Action(Kubinashi entity) : base(entity, "ATTACK2", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _coroutine = null;
                }

                _entity.InterruptUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // Two hits: a base-damage hitbox at 0.7, a step forward at 1.1, then at 1.2 a
                // circle 1.75 units ahead for 1.5x AttackPoint, e.g. 30 when AttackPoint is 20.
                _coroutine = new MonsterAttackActionSequence<Kubinashi>("attack02")
                    .AddEvent(0.7f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = 11,
                        Position = Vector3.zero,
                        Scale = new Vector2(5.0f, 5.0f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .AddEvent(1.1f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(1.2f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1.75f, 0.0f, 0.0f),
                        Scale = new Vector2(3.3f, 3.3f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                yield return _coroutine;
            }
        }

        private class Combo1Action : BaseMonsterAction<Kubinashi>
        {
            private Coroutine _coroutine;

            public Combo1Action(Kubinashi entity) : base(entity, "COMBO1", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _coroutine = null;
                }

                _entity.InterruptUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // Every hit deals 1.5x AttackPoint. The 0.6 hit is built inside its callback, so
                // its facing and AttackPoint are read when it fires. The hits passed as ready-made
                // data read them when the sequence is built.
                _coroutine = new MonsterAttackActionSequence<Kubinashi>("combo1")
                    .AddEvent(0.5f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(0.6f, e =>
                    {
                        var attackScale = e.GetForwardVector().x < 0.0f ? new Vector2(-4.0f, 4.0f) : new Vector2(4.0f, 4.0f);
                        e.Attack(MonsterAttackDataExtensions.CreateAttackData(e, new AttackDataOptions
                        {
                            SpriteType = 10,
                            Position = Vector3.zero,
                            Scale = attackScale,
                            Damage = _entity.AttackPoint * 1.5f,
                            Type = AttackDataType.Single,
                            Targets = AttackTargets.Champion,
                            Duration = 0.1f,
                        }, true));
                    })
                    .AddEvent(1.3f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = 11,
                        Position = Vector3.zero,
                        Scale = new Vector2(5.0f, 5.0f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .AddEvent(1.7f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(1.8f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1.75f, 0.0f, 0.0f),
                        Scale = new Vector2(3.3f, 3.3f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                yield return _coroutine;
            }
        }

        private class Combo2Action : BaseMonsterAction<Kubinashi>
        {
            private Coroutine _coroutine;

            public Combo2Action(Kubinashi entity) : base(entity, "COMBO2", 2, true)
            {
            }

            /// <summary>
            /// Same teardown as the other attacks, but it returns to IDLE through SafeUpdateAction
            /// rather than an interrupt.
            /// </summary>
            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _coroutine = null;
                }

                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // Longest timeline, with hits at 0.8, 1.2, 1.8 and 2.3 and a step forward before
                // the second and last hits. The 1.2 hit reads facing at fire time, like the
                // callback hit in Combo1.
                _coroutine = new MonsterAttackActionSequence<Kubinashi>("combo2")
                    .AddEvent(0.8f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = 11,
                        Position = Vector3.zero,
                        Scale = new Vector2(5.0f, 5.0f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .AddEvent(1.1f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(1.2f, e =>
                    {
                        var attackScale = e.GetForwardVector().x < 0.0f ? new Vector2(-4.0f, 4.0f) : new Vector2(4.0f, 4.0f);
                        e.Attack(MonsterAttackDataExtensions.CreateAttackData(e, new AttackDataOptions
                        {
                            SpriteType = 10,
                            Position = Vector3.zero,
                            Scale = attackScale,
                            Damage = _entity.AttackPoint * 1.5f,
                            Type = AttackDataType.Single,
                            Targets = AttackTargets.Champion,
                            Duration = 0.1f,
                        }, true));
                    })
                    .AddEvent(1.8f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = 11,
                        Position = Vector3.zero,
                        Scale = new Vector2(5.0f, 5.0f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .AddEvent(2.2f, e => e.MoveForwardAsync(0.1f))
                    .AddEvent(2.3f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                    {
                        SpriteType = AttackDataResolver.CircleRangeAttack,
                        Position = new Vector3(1.75f, 0.0f, 0.0f),
                        Scale = new Vector2(3.3f, 3.3f),
                        Damage = _entity.AttackPoint * 1.5f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);

                yield return _coroutine;
            }
        }

        private class BloodAction : BaseMonsterAction<Kubinashi>
        {
            private Coroutine _coroutine;

            public BloodAction(Kubinashi entity) : base(entity, "BLOOD", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _entity._coroutineRegistry.StopAllCoroutines();
                    _coroutine = null;
                }

                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                yield return MonsterUtility.PrepareAttackAsync(_entity, _entity.ChaseRange);

                // One delayed hit at 1.5 on the blood timeline: a circle 1.75 units ahead for 1.5x
                // AttackPoint.
                _coroutine = new MonsterAttackActionSequence<Kubinashi>("blood")
                        .AddEvent(1.5f, MonsterAttackDataExtensions.CreateAttackData(_entity, new AttackDataOptions
                        {
                            SpriteType = AttackDataResolver.CircleRangeAttack,
                            Position = new Vector3(1.75f, 0.0f, 0.0f),
                            Scale = new Vector2(3.3f, 3.3f),
                            Damage = _entity.AttackPoint * 1.5f,
                            Type = AttackDataType.Single,
                            Targets = AttackTargets.Champion,
                            Duration = 0.1f,
                        }, true))
                        .StartCoroutine(_entity, _entity._coroutineRegistry);

                yield return _coroutine;
            }
        }
    }
}
