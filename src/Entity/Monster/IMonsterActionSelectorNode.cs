namespace Obriren.Entity.Monster
{
    /// <summary>
    /// A node of a selector tree. Contravariant, so a node built for IMonster can stand in a tree
    /// built for a concrete monster.
    /// </summary>
    public interface IMonsterActionSelectorNode<in TMonster> where TMonster : IMonster
    {
        IMonsterAction GetAction(TMonster entity);
    }
}
