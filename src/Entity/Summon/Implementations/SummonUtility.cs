/*
 * Static extension helpers that drive summons: ChaseAsync is a coroutine that, on each physics
 * step, picks the nearest valid target through GetNearestEntity, steers the summon's network
 * rigidbody toward it, and reports success or failure through a Reference<bool> that the caller
 * reads once the coroutine ends. All three GazeAt overloads end in the Transform overload, which
 * turns the sprite toward the target. Both nearest-target searches scan tagged scene objects on
 * every call. Stop zeroes velocity and can optionally switch the animation to idle.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obriren.Entity.Summon.Implementations
{
    public static class SummonUtility
    {
        /// <summary>
        /// One-shot result holder for coroutines, which cannot take ref or out parameters. Only the
        /// first SetResult is kept and later calls are ignored; until then Result is default(T),
        /// for example false for bool.
        /// </summary>
        public class Reference<T>
        {
            private bool _isFinished = false;
            private T _result;

            public T Result => _result;

            public void SetResult(T result)
            {
                if (_isFinished) 
                    return;
                
                _result = result;
                _isFinished = true;
            }
        }

        /// <summary>
        /// 지정된 타임아웃 동안, 적과의 거리가 공격 범위보다 적어질 때까지 가까이 쫒아가는 루틴입니다.
        /// </summary>
        /// <param name="summon">대상으로하는 몬스터입니다.</param>
        /// <param name="chaseRange">챠이스 범위입니다,,</param>
        /// <param name="attackRange">공격 범위입니다.</param>
        /// <param name="timeout">해당 루틴 동작 타임아웃(초)입니다.</param>
        /// <param name="result">타임아웃 또는 대상이 없어 해당 루틴이 완료되면 "Result"에 false, 타임아웃 이전에 "완전히" 접근했다면 true를 반환합니다.</param>
        public static IEnumerator ChaseAsync(this BaseSummon summon, float chaseRange, float attackRange, float timeout, Reference<bool> result)
        {
            // The timeout starts when the coroutine first runs, and it is checked only at the top
            // of each loop pass, so the loop can finish its current step after the time has
            // passed.
            var awaitable = Awaitable.WaitForSecondsAsync(timeout);
            BehavioralNetworkEntityBehaviour targetMonster;
            // The target is searched for again on every pass, so the summon can switch to a closer
            // target mid-chase. The loop ends with a false result when nothing is within
            // chaseRange or when the timeout completes.
            while ((targetMonster = summon.GetNearestEntity(chaseRange, summon.GetAttackTargets())) != null &&
                   !awaitable.IsCompleted)
            {
                // Waiting first means the direction below uses positions from after the latest
                // physics step.
                yield return new WaitForFixedUpdate();

                var direction = targetMonster.transform.position - summon.transform.position;

                // 공격 범위 이내에 적이 있는 경우 true를 반환합니다.
                if (direction.magnitude < attackRange)
                {
                    summon.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
                    result.SetResult(true);
                    yield break;
                }

                // The speed is applied to a unit vector. For example, a direction of (3,0,4) has
                // length 5 and normalizes to (0.6,0,0.8); with MoveSpeed 2 this gives a velocity
                // of (1.2,0,1.6).
                var moveValue = direction.normalized * summon.MoveSpeed;
                // The sprite flips only when there is horizontal movement; a move purely along y
                // or z keeps the current facing.
                if (moveValue.x != 0)
                    summon.SynchronizeSpriteFlip(summon.RotateSpriteForward(moveValue));

                summon.NetworkRigidbody.SetLinearVelocity(moveValue);
            }

            // Velocity is zeroed on both the timeout exit and the lost-target exit, so the summon
            // does not keep drifting after a failed chase.
            summon.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
            result.SetResult(false);
        }

        public static void GazeAt(this BaseSummon summon, GameObject target)
        {
            summon.GazeAt(target.transform);
        }

        public static void GazeAt(this BaseSummon summon, MonoBehaviour target)
        {
            summon.GazeAt(target.transform);
        }

        public static void GazeAt(this BaseSummon summon, Transform transform)
        {
            var direction = transform.position - summon.transform.position;
            summon.SynchronizeSpriteFlip(summon.RotateSpriteForward(direction));
        }

        /// <summary>
        /// 지정된 거리 이내에서 가장 가까운 몬스터를 판별합니다.
        /// </summary>
        /// <param name="summon">대상 소환물입니다.</param>
        /// <param name="rangeRadius">이상 거리에 몬스터가 없는 경우 해당 계산을 패스합니다.</param>
        /// <returns>가까운 몬스터 엔티티 데이터를 반환합니다.</returns>
        public static BehavioralNetworkEntityBehaviour GetNearestMonster(this BaseSummon summon, float rangeRadius)
        {
            var summonPosition = summon.transform.position;
            var monsters = GameObject.FindGameObjectsWithTag("Monster")
                .Select(o => o.GetComponent<BehavioralNetworkEntityBehaviour>())
                .Where(c => c != null)
                .ToArray();

            if (monsters.Length == 0)
                return null;

            // The search is seeded with the first monster; the loop compares it again, which
            // leaves the result unchanged.
            var targetMonster = monsters[0];
            var minDistance = Vector3.Distance(summonPosition, targetMonster.transform.position);

            foreach (var monster in monsters)
            {
                var distance = Vector3.Distance(summonPosition, monster.transform.position);
                if (distance < minDistance)
                {
                    targetMonster = monster;
                    minDistance = distance;
                }
            }

            // The range test runs after the search, so only the single nearest monster is compared
            // against rangeRadius. A distance equal to rangeRadius is still returned.
            if (minDistance > rangeRadius)
                return null;

            return targetMonster;
        }

        /// <summary>
        /// 해당 월드 내에 몬스터를 찾습니다.
        /// </summary>
        /// <param name="summon">대상 소환물입니다.</param>
        /// <param name="rangeRadius">이상 거리에 몬스터가 없는 경우 해당 계산을 패스합니다.</param>
        /// <returns>가까운 몬스터 엔티티 데이터를 반환합니다.</returns>
        public static BehavioralNetworkEntityBehaviour GetNearestEntity(this BaseSummon summon, float rangeRadius,
            List<string> targetTags)
        {
            var summonPosition = summon.transform.position;
            List<BehavioralNetworkEntityBehaviour> entities = new();
            // Lists from every tag are concatenated, so an object found under several tags appears
            // more than once; this does not change which one is nearest.
            foreach (var target in targetTags)
            {
                var otherComponents = GameObject.FindGameObjectsWithTag(target)
                    .Select(o => o.GetComponent<BehavioralNetworkEntityBehaviour>())
                    .Where(c => c != null);
                entities.AddRange(otherComponents);
            }

            if (entities.Count == 0)
                return null;

            BehavioralNetworkEntityBehaviour targetMonster = null;
            // If every entity is skipped, targetMonster stays null and the method returns null.
            float minDistance = float.MaxValue;

            foreach (var entity in entities)
            {
                // The summon itself and its owner are never candidates.
                if (entity == summon || entity == summon.Owner)
                    continue;
                
                var otherSummon = entity as BaseSummon;
                // Summons that share this summon's owner are treated as allies and skipped.
                if (otherSummon != null && otherSummon.Owner == summon.Owner)
                    continue;

                var otherChampion = entity as Champions.BaseChampion;
                // A champion is skipped only when both tests fail: the owner does not target
                // champions and that champion's HitTargets lacks Monster. Either flag alone makes
                // it a candidate.
                if (otherChampion != null)
                    if (summon.Owner.AttackTargets.HasFlag(AttackTargets.Champion) == false &&
                        otherChampion.HitTargets.HasFlag(AttackTargets.Monster) == false)
                        continue;

                var distance = Vector3.Distance(summonPosition, entity.transform.position);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    targetMonster = entity;
                }
            }

            if (minDistance > rangeRadius)
                return null;

            return targetMonster;
        }

        /// <summary>
        /// 소환된 몬스터의 움직임(애니메이션, 몸체 관성)을 멈춥니다.
        /// </summary>
        /// <typeparam name="TSummon">소환물 클래스 타입입니다.</typeparam>
        /// <param name="summon">소환물 매개기자입니다.</param>
        /// <param name="synchronizesAnimation">애니메이션에도 갱신을 할 지를 나타냅니다.</param>
        public static void Stop<TSummon>(this TSummon summon, bool synchronizesAnimation = true) where TSummon : BaseSummon
        {
            var networkRigidbody = summon.NetworkRigidbody;
            networkRigidbody.SetLinearVelocity(Vector3.zero);

            if (synchronizesAnimation)
            {
                // WALK is reset before IDLE is set, so a WALK trigger that is still pending cannot
                // fire after the switch to idle.
                summon.AnimationSynchronizer.ResetTrigger("WALK");
                summon.AnimationSynchronizer.SetTrigger("IDLE");
            }
        }
    }
}
