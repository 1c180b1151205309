using Unity.Netcode;

namespace Obriren.Entity
{
    public abstract partial class BehavioralNetworkEntityBehaviour
    {
        /// <summary>
        /// Runs on every client: the attack is posted on the global bus, whose listener
        /// (AttackDataResolver) draws the hit area; entities inside it get OnAttackDataReceived.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void ReceiveAttackDataRpc(AttackData attackData)
        {
            GlobalDataBus<AttackData>.Send(attackData);
        }

        /// <summary>
        /// The owner asks the server to make the attack, so the server's modifiers run before it
        /// goes to everyone.
        /// </summary>
        [Rpc(SendTo.Server)]
        protected void SendAttackDataRpc(AttackData attackData)
        {
            Attack(attackData);
        }

        /// <summary>
        /// Every client shows the hit effects and the damage number on this entity.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        protected void SpawnHitVfxEffectsRpc(AttackData attackData)
        {
            FindAnyObjectByType<BaseAttackRangeVisualizerSetHolder>().AttackRangeVisualizerSet
                .SpawnVfxEffects(attackData, transform.position);
        }
    }
}
