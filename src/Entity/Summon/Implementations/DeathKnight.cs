/*
 * Drives a networked summon as a state machine of named actions. On spawn the server enters
 * Summon, which places the knight on the nearest enemy in chase range if there is one, plays an
 * animation and deals an area hit, then hands off to IDLE. IDLE waits for an enemy in chase range
 * and walks back toward the owner when too far from it, then requests CHASE. CHASE requests ATTACK
 * when ChaseAsync succeeds and otherwise walks to the owner. ATTACK keeps striking while an enemy
 * stays in attack range. HIT cancels running coroutines, and DEATH raises OnDespawned and removes
 * the network object.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Obriren.Entity.Animation;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Summon.Implementations
{
    /// <summary>
    /// The serialized ranges below are read by the nested actions through the outer class's private
    /// fields, and [Min] keeps each one above zero in the Inspector.
    /// </summary>
    public class DeathKnight : BaseSummon
    {
        /// <summary>
        /// Search radius for enemies: IDLE waits until one is inside it, CHASE passes it to
        /// ChaseAsync, and Summon picks its landing spot within it.
        /// </summary>
        [Min(0.01f)]
        [SerializeField]
        private float _chaseRange;

        /// <summary>
        /// ATTACK keeps looping while the nearest enemy is inside this radius. It is also passed to
        /// ChaseAsync as the distance that counts as reaching a target.
        /// </summary>
        [Min(0.01f)]
        [SerializeField]
        private float _attackRange;

        /// <summary>
        /// Leash used by IDLE: beyond this distance from the owner, the knight walks back to a
        /// point 0.5 units from the owner.
        /// </summary>
        [Min(0.01f)]
        [SerializeField]
        private float _maxDistanceFromOwner;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            // Only the server picks the opening action, and Summon is requested as soon as the
            // object spawns.
            if (IsServer)
            {
                SafeUpdateAction(GetAction("Summon"));
            }
        }

        /// <summary>
        /// Swaps an immediate despawn for the DEATH action, which removes the object after its
        /// death delay. The name check stops a second call from restarting DEATH, and calls made
        /// off the server do nothing.
        /// </summary>
        public override void Despawn()
        {
            if (IsServer && CurrentAction?.Name != "DEATH")
            {
                SafeUpdateAction(GetAction("DEATH"));
            }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Returns true when the direction points left (negative x). Example: a target at x=3 seen
        /// from x=5 gives x=-2, so the result is true, the sprite is flipped and the ATTACK hitbox
        /// is rotated 180 degrees.
        /// </summary>
        public override bool RotateSpriteForward(Vector3 vector)
        {
            return vector.x < 0;
        }

        /// <summary>
        /// The numbers passed to each base constructor are priorities (IDLE 0, CHASE 1, ATTACK and
        /// Summon 2, HIT 99, DEATH 100). These names must match the strings used with GetAction.
        /// </summary>
        protected override IEnumerable<ISummonAction> GetSummonActions()
        {
            List<ISummonAction> actions = new();

            actions.Add(new IdleState(this));
            actions.Add(new ChaseAction(this));
            actions.Add(new HitAction(this));
            actions.Add(new AttackAction(this));
            actions.Add(new SummonAction(this));
            // DEATH's callback raises OnDespawned before the network despawn, so subscribers such
            // as SummonPool can prune this summon from their lists.
            actions.Add(new DeathState(this, () => OnDespawned?.Invoke()));

            return actions;
        }

        private class IdleState : BaseSummonAction<DeathKnight>
        {
            public IdleState(DeathKnight entity) : base(entity, "IDLE", 0) { }

            protected override void OnAfterExecute()
            {
                // Runs only after the loop below ends, that is, once an enemy has entered chase
                // range.
                if (!_entity.SafeUpdateAction(_entity.GetAction("CHASE")))
                {
                    Debug.LogWarning("Cannot update action: IDLE -> CHASE");
                }
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                NetworkAnimationSynchronizer animationSynchronizer = _entity.AnimationSynchronizer;
                // Clears any movement left over from the previous action before waiting.
                _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);

                // Checked again on every physics step, so the state holds until some attack target
                // is within _chaseRange.
                while (SummonUtility.GetNearestEntity(_entity, _entity._chaseRange, _entity.GetAttackTargets()) == null)
                {
                    // 주인 거리 체크
                    if (_entity.Owner != null)
                    {
                        // Example: owner at the origin, knight at (10,0,0), limit 5. The direction
                        // is (1,0,0) and the destination is (0.5,0,0), just beside the owner on
                        // the knight's side.
                        if (Vector3.Distance(_entity.transform.position, _entity.Owner.transform.position) > _entity._maxDistanceFromOwner)
                        {
                            Vector3 dirFromOwner = (_entity.transform.position - _entity.Owner.transform.position).normalized;
                            // Fallback direction so the destination is never the owner's exact
                            // center when normalizing yields a zero vector.
                            if (dirFromOwner == Vector3.zero)
                            {
                                dirFromOwner = Vector3.forward;
                            }

                            Vector3 targetPos = _entity.Owner.transform.position + dirFromOwner * 0.5f;
                            Debug.Log("IdleState: Too far from owner -> Move closer");
                            // Enemy detection pauses while this move runs and resumes at the next
                            // loop check.
                            yield return _entity.MovePositionAsync(targetPos);
                        }
                    }

                    yield return new WaitForFixedUpdate();
                }
            }
        }

        private class HitAction : BaseSummonAction<DeathKnight>
        {
            public HitAction(DeathKnight entity) : base(entity, "HIT", 99) { }

            protected override void OnAfterExecute()
            {
                _entity.SafeUpdateAction(_entity.GetAction("IDLE"));
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                // Halts motion and cancels running action coroutines, such as an ATTACK lunge, so
                // the hit reaction is not overlapped.
                SummonUtility.Stop(_entity, true);
                _entity.StopAllActionCoroutines();

                // Waits for the hit animation to finish; OnAfterExecute then requests IDLE.
                yield return _entity.AnimationSynchronizer.StartAnimationAsync("hit", true);
            }
        }

        private class ChaseAction : BaseSummonAction<DeathKnight>
        {
            private readonly NetworkAnimationSynchronizer _animationSynchronizer;

            public ChaseAction(DeathKnight entity) : base(entity, "CHASE", 1)
            {
                _animationSynchronizer = _entity.AnimationSynchronizer;
            }

            protected override void OnAfterExecute()
            {
                // Clears velocity left from the chase or from the walk back before the next action
                // takes over.
                _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
                if (!_entity.SafeUpdateAction(_entity.GetAction("IDLE")))
                {
                    Debug.LogWarning("Cannot update action: CHASE -> IDLE");
                }
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                SummonUtility.Reference<bool> result = new();
                // ChaseAsync reports through the shared Reference whether attack range was
                // reached.
                yield return SummonUtility.ChaseAsync(_entity, _entity._chaseRange, _entity._attackRange, 5f, result);

                if (result.Result)
                {
                    _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
                    if (_entity.SafeUpdateAction(_entity.GetAction("ATTACK")))
                    {
                        Debug.Log("CHASE -> ATTACK");
                    }
                    // Skips the walk back when the target is in reach.
                    yield break;
                }

                // 실패 시 이동
                UnityEngine.Debug.LogFormat("Move to spawn position: {0}", _entity.Owner.transform.position);
                // On failure the knight walks to the owner's current position.
                yield return _entity.MovePositionAsync(_entity.Owner.transform.position);
            }
        }

        private class AttackAction : BaseSummonAction<DeathKnight>
        {
            /// <summary>
            /// Kept across entries into ATTACK, so leaving and re-entering attack mode does not
            /// reset a running cooldown.
            /// </summary>
            private Awaitable _attackCooldown;

            public AttackAction(DeathKnight entity) : base(entity, "ATTACK", 2)
            {
                // Zero-length wait so the very first strike is not delayed.
                _attackCooldown = Awaitable.WaitForSecondsAsync(0);
            }

            protected override void OnAfterExecute()
            {
                if (!_entity.SafeUpdateAction(_entity.GetAction("IDLE")))
                {
                    Debug.LogWarning("Cannot update action: ATTACK -> IDLE");
                }
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                NetworkAnimationSynchronizer animationSynchronizer = _entity.AnimationSynchronizer;
                _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);

                BehavioralNetworkEntityBehaviour target;

                // The target is chosen again before every strike, so the knight turns to whichever
                // enemy is now nearest. The loop ends when no enemy is within _attackRange.
                while ((target = SummonUtility.GetNearestEntity(_entity, _entity._attackRange, _entity.GetAttackTargets())) != null)
                {
                    // wait for cooldown
                    yield return WaitForCooldown();

                    // validate target (it may have been destroyed meanwhile)
                    if (target == null)
                    {
                        // Unity's overloaded null check also catches a target destroyed during the
                        // cooldown wait.
                        break;
                    }

                    // Unnormalized offset: only its x sign and its direction are used below.
                    Vector3 dir = (target.transform.position - _entity.transform.position);

                    // create attack data
                    Vector3 localCenter = _entity.transform.position;
                    float attackPoint = _entity.AttackPoint;
                    // The hitbox rotation mirrors the sprite, 180 when facing left and 0
                    // otherwise.
                    float rotation = _entity.RotateSpriteForward(dir) ? 180f : 0f;

                    _entity.SynchronizeSpriteFlip(_entity.RotateSpriteForward(dir));

                    // start attack animation coroutine (fire-and-wait)
                    IEnumerator animationAwaitable = animationSynchronizer.StartAnimationAsync("attack");

                    // send attack to server (non-blocking)
                    _entity.Attack(new AttackData(
                        _entity.Owner.NetworkObjectId,
                        _entity.NetworkManager.ServerTime.Time,
                        default,
                        localCenter,
                        rotation,
                        attackPoint,
                        new Vector2(2f, 2f),
                        AttackDataType.Circle,
                        _entity.Owner.AttackTargets,
                        delay: 0.3f,
                        0.1f,
                        isVisible: false,
                        isLocal: false,
                        showsDelay: true,
                        "event:/Character/Character-pink/spear attack",
                        0.5f,
                        1f
                    ));

                    // perform a short move toward target while animation plays
                    yield return _entity.StartCoroutine(_entity.MoveAsync(dir.normalized * _entity.MoveSpeed, 0.2f));

                    // wait for attack animation to finish
                    yield return animationAwaitable;

                    // cooldown handled at loop start (restart wait)
                }

                // Leaving the loop ends the action, and OnAfterExecute then requests IDLE.
                yield break;
            }

            /// <summary>
            /// Waits for the timer started by the previous strike, then immediately starts the next
            /// one. The cooldown is therefore measured from the start of each strike and overlaps
            /// its lunge and animation. Example: with AttackCooldown 1 and a 0.6 s strike, 0.4 s of
            /// waiting remains before the next strike.
            /// </summary>
            private IEnumerator WaitForCooldown()
            {
                yield return _attackCooldown;
                _attackCooldown = Awaitable.WaitForSecondsAsync(_entity.AttackCooldown);
            }
        }

        private class SummonAction : BaseSummonAction<DeathKnight>
        {
            private Awaitable _attackCooldown;

            public SummonAction(DeathKnight entity) : base(entity, "Summon", 2)
            {
                _attackCooldown = Awaitable.WaitForSecondsAsync(0);
            }

            protected override void OnAfterExecute()
            {
                if (!_entity.SafeUpdateAction(_entity.GetAction("IDLE")))
                {
                    Debug.LogWarning("Cannot update action: Summon -> IDLE");
                }
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                NetworkAnimationSynchronizer animationSynchronizer = _entity.AnimationSynchronizer;

                // The summon drops onto the nearest enemy in chase range so its opening hit lands
                // there. With no enemy nearby it stays at its spawn point.
                BehavioralNetworkEntityBehaviour target = SummonUtility.GetNearestEntity(_entity, _entity._chaseRange, _entity.GetAttackTargets());
                if (target != null)
                {
                    // 소환 위치 설정
                    _entity.transform.position = target.transform.position;
                }
                else
                {
                    Debug.Log($"주변에 적 없음 위치 {_entity.transform.position}");
                }
                // 애니메이션 재생
                var awaitable = animationSynchronizer.StartAnimationAsync("summon");

                // 공격
                Debug.Log($"소환 공격 실행");
                // The hit is centered on the possibly moved position with rotation 0, and it uses
                // the owner's network id and target set, like ATTACK strikes.
                _entity.Attack(new AttackData(
                    _entity.Owner.NetworkObjectId,
                    _entity.NetworkManager.ServerTime.Time,
                    default,
                    _entity.transform.position,
                    0f,
                    _entity.AttackPoint,
                    new Vector2(2f, 2f),
                    AttackDataType.Circle,
                    _entity.Owner.AttackTargets,
                    delay: 0.3f,
                    0.1f,
                    isVisible: false,
                    isLocal: false,
                    showsDelay: true,
                    "event:/Character/Character-pink/spear attack",
                    0.5f,
                    1f
                ));

                // Waits for the summon animation; OnAfterExecute then requests IDLE.
                yield return awaitable;
            }
        }

        private class DeathState : BaseSummonAction<DeathKnight>
        {
            /// <summary>
            /// Invoked just before the network despawn; DeathKnight passes a callback that raises
            /// OnDespawned.
            /// </summary>
            private readonly System.Action _beforeDespawn;

            public DeathState(DeathKnight entity, System.Action beforeDespawn = null) : base(entity, "DEATH", 100) { _beforeDespawn = beforeDespawn; }

            /// <summary>
            /// Left empty because DEATH is terminal and requests no further action.
            /// </summary>
            protected override void OnAfterExecute()
            {
            }

            protected override IEnumerator ExecuteAsyncInternal()
            {
                _entity.NetworkRigidbody.SetLinearVelocity(Vector3.zero);

                // 사망 애니메이션 재생
                _entity.AnimationSynchronizer.StartAnimationCoroutine("death", true);

                // Gives the death animation two seconds before removal, since the animation call
                // itself is not awaited.
                yield return new WaitForSeconds(2f);

                // 자원 정리: only owner may despawn (network ownership check)
                if (_entity.IsOwner)
                {
                    _beforeDespawn?.Invoke();
                    // Despawn(true) also destroys the GameObject. It runs only on the owner, which
                    // is the server for summons spawned through SummonPool's plain Spawn() call.
                    _entity.NetworkObject.Despawn(true);
                }
            }
        }
    }
}
