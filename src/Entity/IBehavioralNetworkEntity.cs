namespace Obriren.Entity
{
    /// <summary>
    /// A network entity that attacks through its modifiers and can be despawned.
    /// </summary>
    public interface IBehavioralNetworkEntity : INetworkEntity
    {
        /// <summary>
        /// Runs the modifiers over the attack and sends it to every client.
        /// </summary>
        void Attack(AttackData attackData);

        void Despawn();
    }
}
