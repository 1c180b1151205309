using Obriren.Entity.Actions;
using UnityEngine;

namespace Obriren.Entity
{
    /// <summary>
    /// A network entity that attacks through its modifiers and acts through its action manager.
    /// </summary>
    public interface IBehavioralNetworkEntity : INetworkEntity
    {
        GameObject GameObject { get; }

        IAttackDataModifierManager AttackDataModifierManager { get; }

        IEntityActionManager EntityActionManager { get; }

        /// <summary>
        /// Spawns the entity's network object unless it is already spawned.
        /// </summary>
        void Spawn();

        /// <summary>
        /// Runs the modifiers over the attack and sends it to every client.
        /// </summary>
        void Attack(AttackData attackData);

        void Despawn();
    }
}
