/*
 * A melee monster that chases champions, driven by four looping actions plus death. IDLE waits
 * until a champion is within ChaseRange. CHASE barks and pursues for up to 5 seconds, and ATTACK
 * lunges and strikes while a champion stays within AttackRange. A failed chase walks back to the
 * position recorded in Awake. Damage is applied on the owner, which switches to HIT unless the hit
 * lock is held. HIT and death both cancel every attack sequence in the coroutine registry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Entity.Animation;
using Obriren.Entity.Items;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    public sealed class Wolf : BaseMonster, IMonster, IBehavioralNetworkEntity, INetworkEntity, IMonsterRenderer, IMonsterActionManager
    {
        /// <summary>
        /// Radius for noticing and pursuing a champion. Min keeps it positive in the inspector.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float _chaseRange;
        
        /// <summary>
        /// A chase succeeds once the target is strictly closer than this, and the attack loop
        /// continues while the nearest champion is at most this far away.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float _attackRange;

        private Vector3 _spawnPosition;
        public Vector3 SpawnPosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _spawnPosition;
        }
        public float ChaseRange => _chaseRange;
        public float AttackRange => _attackRange;
        
        private MonsterActionCoroutineRegistry<Wolf> _coroutineRegistry;
        
        protected override void Awake()
        {
            // Recorded in Awake as the home point a failed chase walks back to.
            _spawnPosition = transform.position;
            
            base.Awake();
            _coroutineRegistry = new MonsterActionCoroutineRegistry<Wolf>(this, 32);
        }

        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x < 0;
        }

        protected override IEnumerable<IMonsterAction> GetMonsterActions()
        {
            return new List<IMonsterAction>
            {
                new IdleState(this),
                new ChaseAction(this),
                new HitAction(this),
                new AttackAction(this),
                new MonsterDeathAction<Wolf>(this, () =>
                {
                    // Death first cancels the registered attack sequences. Loot drops only on the
                    // server, so it spawns once.
                    _coroutineRegistry.StopAllCoroutines();
                    
                    if (IsServer)
                    {
                        NetworkItemEntitySpawnerExtended.Instance.DropMonsterLoot(transform.position, 0.2f, 1);
                    }
                }, InvokeDeathEvent),
            };
        }
        
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // Ignored off the owner and once DEATH is current, so a dead wolf takes no further
            // damage or hit reactions.
            if (!IsOwner || CurrentAction.Name == "DEATH") return;

            // Attack data that carries this wolf's own network ID releases the hit lock.
            if (attackData.EntityId == NetworkObjectId)
            {
                UnlockHitLock();
            }
            
            if (attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                // Damage is rounded up before it is subtracted, so 2.1 removes 3 points.
                HealthPoint -= (int)Mathf.Ceil(attackData.Damage);
                
                Debug.LogFormat("Knockback received: {0}", attackData.Knockback);

                // This lock is needed, not for hitting, but for having enough time
                // for force knockbacking.
                if (!IsHitLocked)
                {
                    var action = GetAction("HIT");
                    if (action != null)
                    {
                        Debug.Log("Hit animation");
                        SafeUpdateAction(action);
                    }
                }
                
                if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                {
                    SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
                }
                
                // VFX spawn locally through the scene's visualizer holder, which is looked up on
                // every hit.
                var visualizer = FindAnyObjectByType<BaseAttackRangeVisualizerSetHolder>().AttackRangeVisualizerSet;
                visualizer.SpawnVfxEffects(attackData, transform.position);
            }
        }

        private sealed class IdleState : BaseMonsterAction<Wolf>
        {
            public IdleState(Wolf entity) : base(entity, "IDLE", 0, true)
            {
            }

            /// <summary>
            /// IDLE always hands off to CHASE. CHASE, ATTACK and HIT each hand back to IDLE.
            /// </summary>
            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("CHASE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                var animationSynchronizer = _entity.AnimationSynchronizer;
                
                // Swaps walk for idle and zeroes velocity, then polls every physics step for a
                // champion within ChaseRange.
                animationSynchronizer.ResetTrigger("WALK");
                animationSynchronizer.SetTrigger("IDLE");
                _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);

                while (_entity.GetNearestChampion(_entity.ChaseRange) == null)
                {
                    yield return new WaitForFixedUpdate();
                }
                
                animationSynchronizer.ResetTrigger("IDLE");
            }
        }
        
        private sealed class HitAction : BaseMonsterAction<Wolf>
        {
            public HitAction(Wolf entity) : base(entity, "HIT", 99, true)
            {
            }
            
            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                // Cancels the registered attack sequences, so an interrupted lunge or strike does
                // not finish after the hit.
                _entity.Stop();
                _entity._coroutineRegistry.StopAllCoroutines();
                
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit");
                
                // Waits an extra 0.5 s after the hit animation before returning to IDLE.
                yield return new WaitForSeconds(0.5f);
            }
        }
        
        private sealed class ChaseAction : BaseMonsterAction<Wolf>
        {
            private readonly NetworkAnimationSynchronizer _animationSynchronizer;
            
            public ChaseAction(Wolf entity) : base(entity, "CHASE", 1, true)
            {
                // The synchronizer is cached at construction, so the entity must have it set when
                // GetMonsterActions runs.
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
                
                _entity.GazeAt(_entity.GetNearestChampion(_entity.ChaseRange));
                
                yield return _animationSynchronizer.StartAnimationAsync("bark");
                
                var result = new MonsterUtility.Reference<bool>();
                
                // The chase lasts at most 5 seconds. The result becomes true only if the champion
                // came closer than AttackRange.
                yield return _entity.ChaseAsync(_entity.ChaseRange, _entity.AttackRange, 5, result);
                
                if (result.Result) 
                {
                    _entity.Stop();
                    _entity.SafeUpdateAction("ATTACK");
                    yield break;
                }
                
                // On timeout or a lost target, the wolf walks back to its spawn point.
                // OnAfterExecute then stops it and returns to IDLE.
                yield return _entity.MovePositionAsync(_entity.SpawnPosition);
            }
        }
        
        private sealed class AttackAction : BaseMonsterAction<Wolf>
        {
            public AttackAction(Wolf entity) : base(entity, "ATTACK", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }
            
            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                BehavioralNetworkEntityBehaviour targetChampion;
                
                // The loop repeats strikes while a champion remains within AttackRange. When none
                // is left it ends, and OnAfterExecute returns to IDLE.
                while ((targetChampion = _entity.GetNearestChampion(_entity.AttackRange)) != null)
                {
                    _entity.GazeAt(targetChampion);

                    var forwardVector = _entity.GetForwardVector();
                    var championPosition = targetChampion.transform.position;
                    
                    var directionVector = (championPosition - _entity.transform.position).normalized;
                    // The x component is multiplied by the forward x. For example, a direction of
                    // (-0.6,0,0.8) with a forward x of -1 becomes (0.6,0,0.8), and ×1.5 gives the
                    // hitbox position (0.9,0,1.2).
                    var relativeDirectionVector =
                        new Vector3(directionVector.x * forwardVector.x, directionVector.y, directionVector.z);
                    // The hitbox rotation in degrees comes from the world direction, so (0,0,-1)
                    // gives 270.
                    var rotation = directionVector.ToAngle();
                    
                    // The cooldown is awaited after aiming, so the direction and rotation are the
                    // ones measured before the wait.
                    yield return _entity.AwaitAttackCooldown();
                    
                    // Both events use 0.6: one is the strike's attack data and the other is a
                    // lunge along the direction. The sequence is registered, so HIT or death can
                    // cancel it.
                    yield return new MonsterAttackActionSequence<Wolf>(new []{ "attack" })
                        .AddEvent(0.6f, _entity.CreateAttackData(new AttackDataOptions
                        {
                            SpriteType = SpriteType.Melee,
                            Position = relativeDirectionVector * 1.5f,
                            Rotation = rotation,
                            Scale = new Vector2(0.5f, 0.5f),
                            Damage = _entity.AttackPoint,
                            Delay = 0.2f,
                            Type = AttackDataType.Single,
                            Targets = AttackTargets.Champion,
                            Duration = 0.1f,
                            ShowsDelay = false,
                        }))
                        .AddEvent(0.6f, e => e.MoveAsync(directionVector, 3, 0.4f))
                        .StartCoroutine(_entity, _entity._coroutineRegistry);
                }
            }
        }
    }
}
