/*
 * Drives a melee monster with two alternative combo attacks. Its named actions run IDLE to CHASE;
 * a successful chase asks AttackActionSelector for ATTACK1 or ATTACK2, and a failed chase walks
 * back to the spawn point. Both attacks and HIT lead back to IDLE. OnAttackDataReceived applies
 * incoming damage on the owner, starts HIT when the hit lock allows, plays hit sound and effects,
 * and releases the lock for data carrying the zombie's own NetworkObjectId. Attack sequences run
 * through a coroutine registry that HIT and death empty, and each attack also keeps its own
 * coroutine handle to stop the sequence when the action ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obriren.Entity.Items;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Obriren.Entity.Monster.Implementations
{
    public class ClawZombie : BaseMonster, IActionSelectableMonster<ClawZombie>
    {
        [SerializeField] [Min(0.01f)] private float _chaseRange;

        [SerializeField] [Min(0.01f)] private float _attackRange;
        
        /// <summary>
        /// Taken from the placed transform in Awake. ChaseAction walks back here after a chase that
        /// does not succeed.
        /// </summary>
        private Vector3 _spawnPosition;

        private MonsterActionCoroutineRegistry<ClawZombie> _coroutineRegistry;
        
        /// <summary>
        /// Each zombie creates its own selector in Awake, so any state its node keeps is not shared
        /// between zombies.
        /// </summary>
        private AttackActionSelector _actionSelector;
        
        #region Properties

        public Vector3 SpawnPosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _spawnPosition;
        }

        public float ChaseRange => _chaseRange;

        public float AttackRange => _attackRange;

        public int Phase { get; set; }

        /// <summary>
        /// ChaseAction calls GetNextAction on this after a successful chase to pick the attack.
        /// </summary>
        public IMonsterActionSelector<ClawZombie> ActionSelector => _actionSelector;

        #endregion

        /// <summary>
        /// The spawn position is read before base.Awake. The selector and registry are created
        /// after it, which the death lambda tolerates since it reads _coroutineRegistry only when
        /// invoked.
        /// </summary>
        protected override void Awake()
        {     
            _spawnPosition = transform.position;

            base.Awake();
            
            _actionSelector = new AttackActionSelector();
            _coroutineRegistry = new MonsterActionCoroutineRegistry<ClawZombie>(this, 32);
        }

        /// <summary>
        /// Returns true for a vector with negative x, e.g. (-1, 0, 0), which is the opposite of
        /// Bomber.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x < 0;
        }

        protected override IEnumerable<IMonsterAction> GetMonsterActions()
        {
            var actions = new List<IMonsterAction>();
            
            actions.Add(new IdleAction(this));
            actions.Add(new ChaseAction(this));
            actions.Add(new HitAction(this));
            actions.Add(new Attack1Action(this));
            actions.Add(new Attack2Action(this));
            
            // On death the registry is emptied first so no queued hit fires afterward, and loot is
            // dropped only on the server so it spawns once.
            actions.Add(new MonsterDeathAction<ClawZombie>(this, () =>
            {
                _coroutineRegistry.StopAllCoroutines();

                if (IsServer)
                {
                    NetworkItemEntitySpawnerExtended.Instance.DropMonsterLoot(transform.position, 0.2f, 1);
                }
                
            }, InvokeDeathEvent));

            return actions;
        }

        /// <summary>
        /// Only the owner processes hits, and a zombie in DEATH ignores them so HIT cannot replace
        /// the death action.
        /// </summary>
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            if (!IsOwner || CurrentAction.Name == "DEATH")
            {
                return;
            }
            
            // Data tagged with this zombie's own NetworkObjectId releases the hit lock even when
            // it does not target monsters. That is why this check comes before the target filter.
            if (attackData.EntityId == NetworkObjectId)
            {
                UnlockHitLock();    
            }

            if (!attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                return;
            }

            // Damage is rounded up before it is subtracted, e.g. 7.2 removes 8 and 7.0 removes 7.
            HealthPoint -= (int)Mathf.Ceil(attackData.Damage);
            
            Debug.LogFormat("Knockback received: {0}", attackData.Knockback);
            
            // HIT starts only while not hit-locked and only if an action named HIT is registered.
            // The damage above is applied either way.
            if (!IsHitLocked && GetAction("HIT") is { } action)
            {
                Debug.Log("Hit animation");
                SafeUpdateAction(action);
            }
            
            if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
            {
                SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
            }

            // Effects spawn at the zombie's position through the first
            // BaseAttackRangeVisualizerSetHolder found in the scene, which is searched for on
            // every hit.
            FindAnyObjectByType<BaseAttackRangeVisualizerSetHolder>().AttackRangeVisualizerSet
                .SpawnVfxEffects(attackData, transform.position);
        }
        
        private sealed class AttackActionSelector : IMonsterActionSelector<ClawZombie>
        {
            public IMonsterAction GetNextAction(ClawZombie entity)
            {
                return _actionSelector.GetAction(entity);
            }
            
            /// <summary>
            /// Built once per selector instance from ATTACK1 and ATTACK2. These strings match the
            /// names that Attack1Action and Attack2Action register with.
            /// </summary>
            private readonly IMonsterActionSelectorNode<ClawZombie> _actionSelector = MonsterActionSelectorBuilder
                .WithRotationSelector<ClawZombie>()
                .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK1"))
                .AddAction(MonsterActionSelectorBuilder.WithAction("ATTACK2"))
                .Build();
        }
        
        private sealed class IdleAction : BaseMonsterAction<ClawZombie>
        {
            public IdleAction(ClawZombie entity) : base(entity, "IDLE", 0, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("CHASE");
            }

            /// <summary>
            /// Unlike Bomber's idle, this leaves resetting the IDLE trigger to ChaseAction.
            /// </summary>
            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                while (_entity.GetNearestChampion(_entity.ChaseRange) == null)
                {
                    yield return new WaitForFixedUpdate();
                }
            }
        }
        
        /// <summary>
        /// Cancels every registered sequence, including the pending hits of ATTACK1 or ATTACK2. It
        /// then plays the hit animation and pauses 0.5 seconds before IDLE.
        /// </summary>
        private sealed class HitAction : BaseMonsterAction<ClawZombie>
        {
            public HitAction(ClawZombie entity) : base(entity, "HIT", 99, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE"); 
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                _entity._coroutineRegistry.StopAllCoroutines();
                
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit", true);
                yield return new WaitForSeconds(0.5f);
            }
        }

        private sealed class ChaseAction : BaseMonsterAction<ClawZombie>
        {
            /// <summary>
            /// Cached in the constructor, so AnimationSynchronizer must already be set when
            /// GetMonsterActions builds the actions.
            /// </summary>
            private readonly Animation.NetworkAnimationSynchronizer _animationSynchronizer;
            
            public ChaseAction(ClawZombie entity) : base(entity, "CHASE", 1, true)
            {
                _animationSynchronizer = _entity.AnimationSynchronizer;
            }

            protected override void OnAfterExecute()
            {
                _entity.Stop();

                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {  
                _animationSynchronizer.ResetTrigger("IDLE");
                _animationSynchronizer.SetTrigger("WALK");
                
                var result = new MonsterUtility.Reference<bool>();
                // This target is used only for facing and the warning; it is not passed to
                // ChaseAsync.
                var target = _entity.GetNearestChampion(_entity.ChaseRange);
                
                if (target != null)
                {
                    _entity.GazeAt(target);
                    
                    // Random.value lies in [0, 1], so the warning plays on roughly 30% of chases
                    // that start with a champion in range. With no champion in range, neither the
                    // turn nor the warning happens.
                    if (Random.value > 0.7f)
                    {
                        yield return _entity.AnimationSynchronizer.StartAnimationAsync("warning");
                    }
                }

                yield return _entity.ChaseAsync(_entity.ChaseRange, _entity.AttackRange, 5.0f, result);
                
                if (result.Result)
                {
                    // On success the selector's choice between ATTACK1 and ATTACK2 is handed to
                    // SafeUpdateAction before the action ends.
                    _entity.SafeUpdateAction(_entity.ActionSelector.GetNextAction(_entity));
                    
                    yield break;
                }
                
                // On failure the zombie walks back to SpawnPosition, and OnAfterExecute then stops
                // it and returns it to IDLE.
                yield return _entity.MovePositionAsync(_entity.SpawnPosition);
            }
        }

        private sealed class Attack1Action : BaseMonsterAction<ClawZombie>
        {
            /// <summary>
            /// Handle to the running sequence, so OnAfterExecute can stop it if the action ends
            /// while hits are still pending.
            /// </summary>
            private Coroutine _coroutine;
            
            public Attack1Action(ClawZombie entity) : base(entity, "ATTACK1", 2, true)
            {
            }

            /// <summary>
            /// Stops this action's own sequence, then forces IDLE through InterruptUpdateAction
            /// rather than SafeUpdateAction.
            /// </summary>
            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                
                _entity.InterruptUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                yield return _entity.PrepareAttackAsync(_entity.ChaseRange);

                // Yielding the assigned handle both stores it in _coroutine and waits for the
                // sequence to end. The attack data is created after PrepareAttackAsync, so it uses
                // AttackPoint as it is then. Two hits at 0.48 and 0.72 each deal 0.7 times
                // AttackPoint, e.g. AttackPoint 10 gives 7 + 7 = 14, and each hitbox lasts 100 /
                // 1000 = 0.1.
                yield return _coroutine = new MonsterAttackActionSequence<ClawZombie>("attack01")
                    .AddEvent(0.48f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint * 0.7f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(0.72f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint * 0.7f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
        
        private sealed class Attack2Action : BaseMonsterAction<ClawZombie>
        {
            private Coroutine _coroutine;
            
            public Attack2Action(ClawZombie entity) : base(entity, "ATTACK2", 2, true)
            {
            }

            /// <summary>
            /// Works like Attack1Action's cleanup: stops the stored sequence and forces IDLE.
            /// </summary>
            protected override void OnAfterExecute()
            {
                if (_coroutine != null)
                {
                    _entity.StopCoroutine(_coroutine);
                    _coroutine = null;
                }
                
                _entity.InterruptUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                yield return _entity.PrepareAttackAsync(_entity.ChaseRange);

                // Seven hits from 0.18 to 1.54: the first deals half of AttackPoint and the other
                // six deal it in full. For example, AttackPoint 10 gives 5 + 6 × 10 = 65, against
                // 14 for ATTACK1. All hits share the same 1.0 × 0.75 hitbox at x offset 0.5,
                // lasting 0.1 each.
                yield return _coroutine = new MonsterAttackActionSequence<ClawZombie>("attack02")
                    .AddEvent(0.18f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint / 2.0f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(0.42f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(0.73f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(0.83f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(0.97f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(1.3f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .AddEvent(1.54f, _entity.CreateAttackData(new AttackDataOptions()
                    {
                        SpriteType = AttackRangeSpriteTypes.Xs,
                        Position = new Vector3(0.5f, 0.0f, 0.0f),
                        Scale = new Vector2(1.0f, 0.75f),
                        Damage = _entity.AttackPoint,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 100 / 1000.0f,
                        IsLocal = true
                    }, true))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
    }
}
