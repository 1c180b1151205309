/*
 * Drives a ranged monster that waits until a champion comes within chase range, chases it, and
 * when close enough drops a projectile where the champion stood. Its behaviour is a set of named
 * actions handed to the base by GetMonsterActions. Each action's OnAfterExecute names the next
 * one, giving the cycle IDLE, CHASE, ATTACK and back to IDLE, with HIT also returning to IDLE. The
 * attack sequence runs through a coroutine registry, which the hit and death actions empty so that
 * a pending projectile spawn is cancelled. Projectiles are instantiated only on the server; other
 * peers forward the request by RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Entity.Items;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Obriren.Entity.Monster.Implementations
{
    public class Bomber : BaseMonster
    {
        [SerializeField] [Min(0.01f)] private float _chaseRange;

        [SerializeField] [Min(0.01f)] private float _attackRange;

        [SerializeField] private BomberProjectile _projectile;
        
        /// <summary>
        /// Recorded from the placed transform in Awake, before base.Awake runs. ChaseAction walks
        /// back here when a chase does not succeed.
        /// </summary>
        private Vector3 _spawnPosition;

        /// <summary>
        /// Holds attack-sequence coroutines so they can be stopped together. It is created after
        /// base.Awake, which the death callback tolerates because the lambda reads the field only
        /// when it runs.
        /// </summary>
        private MonsterActionCoroutineRegistry<Bomber> _coroutineRegistry;
        
        #region Properties

        public Vector3 SpawnPosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _spawnPosition;
        }

        public float ChaseRange => _chaseRange;

        public float AttackRange => _attackRange;

        #endregion

        protected override void Awake()
        {     
            _spawnPosition = transform.position;

            base.Awake();
            
            _coroutineRegistry = new MonsterActionCoroutineRegistry<Bomber>(this, 32);
        }

        /// <summary>
        /// Returns true when the vector points toward positive x, e.g. (1, 0, 0) gives true and
        /// (-1, 0, 0) gives false. ClawZombie uses the opposite test.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x > 0;
        }

        protected override IEnumerable<IMonsterAction> GetMonsterActions()
        {
            var actions = new List<IMonsterAction>();
            
            actions.Add(new IdleState(this));
            actions.Add(new ChaseAction(this));
            actions.Add(new HitAction(this));
            actions.Add(new AttackAction(this));
            
            // On death the registry is emptied first so no queued attack event fires afterward.
            // Loot is dropped only on the server, so it is spawned once. InvokeDeathEvent is
            // passed as the action's second callback.
            actions.Add(new MonsterDeathAction<Bomber>(this, () =>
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
        /// The server instantiates the projectile directly, and any other peer sends
        /// SpawnProjectileRpc so the server does it.
        /// </summary>
        private void SpawnProjectile(Vector3 position)
        {
            if (IsServer)
            {
                SpawnProjectileInternal(position);
                
                return;
            }
        
            SpawnProjectileRpc(position);
        }

        [Rpc(SendTo.Server, DeferLocal = false)]
        private void SpawnProjectileRpc(Vector3 position)
        {
            // Drops the request when there is no NetworkManager or it is no longer listening.
            if (NetworkManager is not { IsListening: true })
            {
                return;
            }
            
            SpawnProjectileInternal(position);
        }

        private void SpawnProjectileInternal(Vector3 position)
        {
            var projectile = Instantiate(_projectile, position, Quaternion.identity);
            
            // Bind comes before Spawn and before the projectile's Start coroutine, because its
            // server-side landing attack is built from the bound Bomber's attack data and
            // AttackPoint.
            projectile.Bind(this);
            projectile.Spawn();
        }

        /// <summary>
        /// Stops and waits, checking once per physics step, until any champion is within
        /// ChaseRange. It then clears the IDLE trigger and hands over to CHASE.
        /// </summary>
        private sealed class IdleState : BaseMonsterAction<Bomber>
        {
            public IdleState(Bomber entity) : base(entity, "IDLE", 0, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("CHASE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                var animationSynchronizer = _entity.AnimationSynchronizer;
                
                _entity.Stop();
                
                while (_entity.GetNearestChampion(_entity.ChaseRange) == null)
                {
                    yield return new WaitForFixedUpdate();
                }
                
                animationSynchronizer.ResetTrigger("IDLE");
            }
        }

        /// <summary>
        /// Stops movement and every registered coroutine, so an attack sequence that has not yet
        /// reached its projectile event at 0.6 never spawns one. After the hit animation and a 0.5
        /// second pause it returns to IDLE.
        /// </summary>
        private sealed class HitAction : BaseMonsterAction<Bomber>
        {
            public HitAction(Bomber entity) : base(entity, "HIT", 99, true)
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

        private sealed class ChaseAction : BaseMonsterAction<Bomber>
        {
            public ChaseAction(Bomber entity) : base(entity, "CHASE", 1, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.Stop();

                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                var result = new MonsterUtility.Reference<bool>();
                
                // ChaseAsync reports through result. True leads to ATTACK after a 0.2 second
                // pause; false sends the monster back to SpawnPosition.
                yield return _entity.ChaseAsync(_entity.ChaseRange, _entity.AttackRange, 5.0f, result);
                
                if (result.Result)
                {   
                    yield return new WaitForSeconds(0.2f);
                    
                    _entity.Stop();
                    _entity.SafeUpdateAction("ATTACK");

                    yield break;
                }
                
                Debug.LogFormat("Move to spawn position: {0}", _entity.SpawnPosition);
                
                // After the walk back, OnAfterExecute stops the monster and returns it to IDLE,
                // which waits for a champion again.
                yield return _entity.MovePositionAsync(_entity.SpawnPosition);
            }
        }

        private sealed class AttackAction : BaseMonsterAction<Bomber>
        {
            public AttackAction(Bomber entity) : base(entity, "ATTACK", 2, true)
            {
            }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.Stop();
                
                // Preparation and the cooldown finish before a target is chosen, so the target is
                // whoever is nearest within AttackRange after those waits. If nobody is, the
                // action ends and OnAfterExecute returns to IDLE.
                yield return _entity.PrepareAttackAsync(_entity.ChaseRange);
                yield return _entity.AwaitAttackCooldown();
                
                var target = _entity.GetNearestChampion(_entity.AttackRange);

                if (target == null)
                {
                    yield break;
                }
                
                _entity.GazeAt(target);
                
                // The target's position is copied now, so the projectile falls where the champion
                // stood at this moment, even if it moves before the 0.6 event.
                var positionToAttack = target.transform.position;
                MonsterUtility.ToAngle((positionToAttack - _entity.transform.position).normalized);

                // The sequence runs under the registry so that HIT and death can cancel it. The
                // 0.8 event unlocks the hit lock after the projectile was requested at 0.6.
                yield return new MonsterAttackActionSequence<Bomber>("attack01")
                    .AddEvent(0.6f, e => e.SpawnProjectile(positionToAttack))
                    .AddEvent(0.8f, e => e.UnlockHitLock())
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
    }
}
