/*
 * A monster with no chase step: it waits idle until a champion is within 1 unit, punches, and
 * loops between IDLE and ATTACK. Monster-targeted attack data on the owner flashes the sprite,
 * forces HIT, and syncs the sound and hit VFX. DEATH cancels the registered attack coroutines, and
 * on the owner it raises the death event and despawns.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Obriren.Entity.Animation;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    public sealed class Scarecrow : BaseMonster
    {
        private Coroutine _hitEffectCoroutine;
        
        private MonsterActionCoroutineRegistry<Scarecrow> _coroutineRegistry;

        protected override void Awake()
        {
            base.Awake();
            
            // The registry tracks attack-sequence coroutines so DeathAction can cancel them
            // together.
            _coroutineRegistry = new MonsterActionCoroutineRegistry<Scarecrow>(this, 32);
            HealthPointBar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns true when the direction points left. The gaze and chase helpers pass this flag
        /// to SynchronizeSpriteFlip.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x < 0;
        }

        protected override IEnumerable<IMonsterAction> GetMonsterActions()
        {
            return new List<IMonsterAction>
            {
                new IdleAction(this),
                new AttackAction(this),
                new HitAction(this),
                new DeathAction(this),
            };
        }
        
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            // Only the owner reacts, so the flash, the action switch and the RPC calls start from
            // one peer.
            if (!IsOwner) return;
            
            if (attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                Debug.LogFormat("{0} received attack data: {1}", gameObject.name, attackData.Damage);
                
                // A flash still running is stopped, so its remaining steps cannot overwrite the
                // new flash's values.
                if (_hitEffectCoroutine != null) StopCoroutine(_hitEffectCoroutine);
                _hitEffectCoroutine = this.StartHitEffectAsync();
                
                // HIT is forced in, and its OnAfterExecute returns to IDLE, which restarts the
                // IDLE/ATTACK loop.
                InterruptUpdateAction("HIT");
                
                if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                {
                    SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);
                }
                
                // Spawn Vfx everywhere
                SpawnHitVfxEffectsRpc(attackData);
            }
        }

        private sealed class IdleAction : BaseMonsterAction<Scarecrow>
        {
            public IdleAction(Scarecrow entity) : base(entity, "IDLE", 0, true)
            {
            }

            /// <summary>
            /// IDLE and ATTACK hand off to each other here, which forms the whole loop apart from
            /// hits and death.
            /// </summary>
            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("ATTACK");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                var animationSynchronizer = _entity.AnimationSynchronizer;
                
                // Stops movement, then polls every physics step until a champion is within 1 unit,
                // and clears the IDLE trigger before ATTACK starts.
                _entity.Stop();

                while (_entity.GetNearestChampion(1f) == null) yield return new WaitForFixedUpdate();
                
                animationSynchronizer.ResetTrigger("IDLE");
            }
        }
        
        private sealed class AttackAction : BaseMonsterAction<Scarecrow>
        {
            public AttackAction(Scarecrow entity) : base(entity, "ATTACK", 0, true)
            {
            }
            
            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                // Each punch waits for the attack cooldown, which rate-limits the repeated
                // IDLE/ATTACK cycles.
                yield return _entity.AwaitAttackCooldown();

                // Plays Punch with one attack-data event at 0.4 that targets champions only. The
                // coroutine is registered so DeathAction can stop it.
                yield return new MonsterAttackActionSequence<Scarecrow>(new []{ "Punch" })
                    .AddEvent(0.4f, _entity.CreateAttackData(new AttackDataOptions
                    {
                        SpriteType = SpriteType.Melee,
                        Position = new Vector3(1, 0f, 0f),
                        Scale = new Vector2(2, 2),
                        Damage = _entity.AttackPoint,
                        Delay = 0.2f,
                        Type = AttackDataType.Single,
                        Targets = AttackTargets.Champion,
                        Duration = 0.1f,
                        IsLocal = true,
                        ShowsDelay = false,
                    }))
                    .StartCoroutine(_entity, _entity._coroutineRegistry);
            }
        }
        
        private sealed class HitAction : BaseMonsterAction<Scarecrow>
        {
            public HitAction(Scarecrow entity) : base(entity, "HIT", 100, true)
            {
            }
            
            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction("IDLE");
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                // Plays Hit, then holds 0.2 s longer before handing back to IDLE.
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("Hit");
                yield return new WaitForSeconds(0.2f);
            }
        }
        
        private sealed class DeathAction : BaseMonsterAction<Scarecrow>
        {
            public DeathAction(Scarecrow entity) : base(entity, "DEATH", 100, true)
            {
            }
            
            protected override IEnumerator ExecuteAsyncInternal()
            {
                // Registered attack coroutines are cancelled first, so a punch in flight cannot
                // land after death.
                _entity._coroutineRegistry.StopAllCoroutines();
                
                yield return new WaitForSeconds(2);
                
                // After 2 s, only the owner raises the death event and then despawns. No
                // OnAfterExecute is overridden, so DEATH hands off to nothing.
                if (_entity.IsOwner)
                {
                    _entity.InvokeDeathEvent();
                    _entity.NetworkObject.Despawn();
                }
            }
        }
    }
}
