/*
 * Final action for a dying monster. It runs an optional hook, zeroes the rigidbody velocity, plays
 * the death animation and waits two seconds. Only the owner then runs the despawn hook and
 * despawns the network object.
 */
using System;
using System.Collections;
using Unity.Netcode;

namespace Obriren.Entity.Monster.Implementations
{
    public class MonsterDeathAction<TMonster> : BaseMonsterAction<TMonster> where TMonster : NetworkBehaviour, IMonster
    {
        private readonly Action _beforeAction;
        private readonly Action _beforeDespawn;

        public MonsterDeathAction(TMonster entity, Action beforeAction = null, Action beforeDespawn = null) : base(entity, "DEATH", 100, true)
        {
            _beforeAction = beforeAction;
            _beforeDespawn = beforeDespawn;
        }

        protected override IEnumerator ExecuteAsyncInternal()
        {
            _beforeAction?.Invoke();

            _entity.NetworkRigidbody.SetLinearVelocity(UnityEngine.Vector3.zero);
            _entity.AnimationSynchronizer.StartAnimationCoroutine("death", true);

            yield return new UnityEngine.WaitForSeconds(2.0f);

            // Non-owners simply end after the wait; the despawn hook runs only where Despawn is
            // called.
            if (_entity.IsOwner)
            {
                _beforeDespawn?.Invoke();
                _entity.NetworkObject.Despawn();
            }
        }
    }
}
