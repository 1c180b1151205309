using System;
using Obriren.Entity.Animation;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Monster
{
    /// <summary>
    /// What the shared monster code (actions, selectors, MonsterUtility, spawners) reaches on any
    /// monster. Attack and Despawn come from IBehavioralNetworkEntity.
    /// </summary>
    public interface IMonster : IBehavioralNetworkEntity
    {
        MonsterProfile Profile { get; }

        NetworkAnimationSynchronizer AnimationSynchronizer { get; }

        NetworkRigidbody NetworkRigidbody { get; }

        float MoveSpeed { get; }

        /// <summary>
        /// Raised once the monster has died, before it is despawned.
        /// </summary>
        event Action OnDeath;

        /// <summary>
        /// The action registered under the name, or null when there is none.
        /// </summary>
        IMonsterAction GetAction(string actionName);

        void SynchronizeSpriteFlip(bool flip);

        /// <summary>
        /// The sprite flip that makes the monster face along the vector.
        /// </summary>
        bool RotateSpriteForward(Vector3 vector);

        Vector3 GetForwardVector();
    }

    /// <summary>
    /// A monster whose profile is typed as TProfile.
    /// </summary>
    public interface IMonster<TProfile> : IMonster
        where TProfile : MonsterProfile
    {
    }
}
