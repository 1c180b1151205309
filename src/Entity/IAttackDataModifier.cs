namespace Obriren.Entity
{
    /// <summary>
    /// Changes an attack before it is sent; see <see cref="BehavioralNetworkEntityBehaviour.Attack"/>.
    /// </summary>
    public interface IAttackDataModifier
    {
        void Modify(ref AttackData attackData);
    }
}
