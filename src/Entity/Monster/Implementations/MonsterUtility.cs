/*
 * Extension helpers for monsters: a two-step sprite flash on hit, coroutines that steer a
 * monster's network rigidbody toward the nearest champion and report whether it got within attack
 * range, and helpers for facing, stopping and facing-aware offsets. Champion lookup scans every
 * object tagged Player on each call, and the chase loops call it once per physics step. An
 * iterator cannot return a value, so chase results come back through Reference<T>. The caller
 * creates one, passes it in and reads Result after the coroutine ends.
 */
using System.Collections;
using System.Linq;
using Obriren.Entity.Items;
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    public static class MonsterUtility
    {
        /// <summary>
        /// The shader property ID is resolved once, so no SetFloat call has to look up the name
        /// again.
        /// </summary>
        private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
        
        /// <summary>
        /// The flash runs on the monster's own coroutine runner. The returned Coroutine lets a
        /// caller stop an earlier flash before starting a new one, so two flashes don't interleave
        /// their SetFloat steps.
        /// </summary>
        public static Coroutine StartHitEffectAsync<TMonster>(this TMonster monster, float tick = 0.1f) where TMonster : MonoBehaviour, IMonsterRenderer
        {
            return monster.StartCoroutine(StartHitEffectAsyncInternal(tick));
            
            IEnumerator StartHitEffectAsyncInternal(float internalTick)
            {
                // The flash amount goes to 0, then to 0.4 after one tick, then back to 0 after a
                // second tick. With the default 0.1 the flash shows from 0.1 s to 0.2 s.
                var material = monster.SpriteRenderer.material;
                
                material.SetFloat(FlashAmount, 0.0f);
                yield return new WaitForSeconds(internalTick);
                
                material.SetFloat(FlashAmount, 0.4f);
                yield return new WaitForSeconds(internalTick);
                
                material.SetFloat(FlashAmount, 0.0f);
            }
        }
        
        /// <summary>
        /// The timeout starts when the coroutine first runs and is checked only at the top of each
        /// pass. Velocity is always zeroed on exit. The result is true once the target is strictly
        /// closer than attackRange, and false when no champion is within chaseRange or the timeout
        /// has passed.
        /// </summary>
        public static IEnumerator ChaseAsync<TMonster>(this TMonster monster, float chaseRange, float attackRange, float timeout, Reference<bool> result) where TMonster : MonoBehaviour, IMonster
        {
            var timeoutAwaitable = Awaitable.WaitForSecondsAsync(timeout);

            BehavioralNetworkEntityBehaviour targetChampion;
            while ((targetChampion = monster.GetNearestChampion(chaseRange)) != null)
            {
                if (timeoutAwaitable.IsCompleted) break;
                
                yield return new WaitForFixedUpdate();

                // The target may be destroyed during the wait; the nearest champion is then looked
                // up again.
                if (targetChampion == null) continue;
                
                var dirVector = targetChampion.transform.position - monster.transform.position;
                if (dirVector.magnitude < attackRange) 
                {
                    monster.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
                    result.SetResult(true);
                    yield break;
                }
                
                // Speed does not depend on distance: a target 4 units to the right with MoveSpeed
                // 2 gives a velocity of (2,0,0).
                var velocity = dirVector.normalized * monster.MoveSpeed;
                // Facing changes only when there is horizontal movement, so a purely vertical
                // chase keeps the current flip.
                if (velocity.x != 0)
                {
                    monster.SynchronizeSpriteFlip(monster.RotateSpriteForward(velocity));
                }
                
                monster.NetworkRigidbody.SetLinearVelocity(velocity);
            }

            monster.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
            result.SetResult(false);
        }
        
        /// <summary>
        /// Works like the overload above, but the speed is MoveSpeed times speedScale, for example
        /// 2 × 1.5 = 3.
        /// </summary>
        public static IEnumerator ChaseAsync<TMonster>(this TMonster monster, float speedScale, float chaseRange, float attackRange, float timeout, Reference<bool> result) where TMonster : MonoBehaviour, IMonster
        {
            var timeoutAwaitable = Awaitable.WaitForSecondsAsync(timeout);

            BehavioralNetworkEntityBehaviour targetChampion;
            while ((targetChampion = monster.GetNearestChampion(chaseRange)) != null)
            {
                if (timeoutAwaitable.IsCompleted) break;
                
                yield return new WaitForFixedUpdate();
                
                // As in the overload above, a target destroyed during the wait is looked up again.
                if (targetChampion == null) continue;
                var dirVector = targetChampion.transform.position - monster.transform.position;
                if (dirVector.magnitude < attackRange) 
                {
                    monster.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
                    result.SetResult(true);
                    yield break;
                }
                
                var velocity = dirVector.normalized * (monster.MoveSpeed * speedScale);
                if (velocity.x != 0)
                {
                    monster.SynchronizeSpriteFlip(monster.RotateSpriteForward(velocity));
                }
                
                monster.NetworkRigidbody.SetLinearVelocity(velocity);
            }

            monster.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
            result.SetResult(false);
        }
        
        public static void GazeAt<TMonster>(this TMonster monster, GameObject target) where TMonster : MonoBehaviour, IMonster
        {
            monster.GazeAt(target.transform);
        }
        
        public static void GazeAt<TMonster>(this TMonster monster, MonoBehaviour target) where TMonster : MonoBehaviour, IMonster
        {
            monster.GazeAt(target.transform);
        }
        
        public static void GazeAt<TMonster>(this TMonster monster, Transform transform) where TMonster : MonoBehaviour, IMonster
        {
            var forwardVector = transform.position - monster.transform.position;
            monster.SynchronizeSpriteFlip(monster.RotateSpriteForward(forwardVector));
        }
        
        /// <summary>
        /// Returns the closest Player-tagged object's component, but only if it is at most
        /// rangeRadius away, otherwise null. With champions at 3 and 5 units, a radius of 4 returns
        /// the first and a radius of 2 returns null. The comparison is strict, so on a tie the
        /// earlier object wins.
        /// </summary>
        public static BehavioralNetworkEntityBehaviour GetNearestChampion<TMonster>(this TMonster monster, float rangeRadius) where TMonster : MonoBehaviour, IMonster
        {
            var monsterPosition = monster.transform.position;
            
            var champions = GameObject.FindGameObjectsWithTag("Player")
                .Select(o => o.GetComponent<BehavioralNetworkEntityBehaviour>())
                .ToArray();
            if (champions.Length == 0) return null;
            
            var nearestChampion = champions[0];
            var distance = Vector3.Distance(monsterPosition, nearestChampion.transform.position);
            
            foreach (var champion in champions)
            {
                var champDistance = Vector3.Distance(monsterPosition, champion.transform.position);
                if (champDistance < distance)
                {
                    nearestChampion = champion;
                    distance = champDistance;
                }
            }
            
            return distance <= rangeRadius ? nearestChampion : null;
        }
        
        /// <summary>
        /// Zeroes velocity and, by default, clears a pending WALK trigger before setting IDLE.
        /// </summary>
        public static void Stop<TMonster>(this TMonster monster, bool synchronizesAnimation = true) where TMonster : MonoBehaviour, IMonster
        {
            monster.NetworkRigidbody.SetLinearVelocity(Vector3.zero);
            
            if (synchronizesAnimation)
            {
                monster.AnimationSynchronizer.ResetTrigger("WALK");
                monster.AnimationSynchronizer.SetTrigger("IDLE");
            }
        }
        
        /// <summary>
        /// Mirrors the offset's x when the forward x is negative and returns a world position. Only
        /// the local copy of the struct changes. At (5,0,0) facing left, an offset of (1,2,0) gives
        /// (4,2,0).
        /// </summary>
        public static Vector3 Transpose<TMonster>(this TMonster monster, Vector3 offset) where TMonster : MonoBehaviour, IMonster
        {
            if (monster.GetForwardVector().x < 0)
            {
                offset.Set(-offset.x, offset.y, offset.z);
            }

            return monster.transform.position + offset;
        }
        
        /// <summary>
        /// Stops the monster, turns it toward the nearest champion within chaseRange if there is
        /// one, then yields once.
        /// </summary>
        public static IEnumerator PrepareAttackAsync<TMonster>(this TMonster monster, float chaseRange) where TMonster : MonoBehaviour, IMonster
        {
            monster.Stop();
            
            var targetChampion = monster.GetNearestChampion(chaseRange);
            if (targetChampion != null)
            {
                monster.GazeAt(targetChampion);
            }
            
            yield return monster;
        }
        
        /// <summary>
        /// Gives degrees from the x axis: acos of x over the full length, including y, yields 0 to
        /// 180, and a negative z turns that into 360 minus the angle. (1,0,0) gives 0, (0,0,1)
        /// gives 90 and (0,0,-1) gives 270.
        /// </summary>
        public static float ToAngle(this Vector3 vector)
        {
            var angle = Mathf.Acos(vector.x / vector.magnitude) * 180f / Mathf.PI;
            return vector.z < 0f ? 360f - angle : angle;
        }
        
        /// <summary>
        /// Write-once holder: the first SetResult wins and later calls are ignored. Until a result
        /// is set, Result is the type's default, which is false for bool.
        /// </summary>
        public class Reference<T>
        {
            private bool _isFinished;
            private T _result;
            public T Result => _result;
            
            public void SetResult(T result)
            {
                if (_isFinished) return;
                
                _result = result;
                _isFinished = true;
            }
        }
    }
}
