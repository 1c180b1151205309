namespace Obriren.Entity.Monster
{
    /// <summary>
    /// A builder of one selector node of type TNode.
    /// </summary>
    public interface IMonsterSelectorNodeBuilder<TMonster, TNode>
        where TMonster : IMonster
        where TNode : IMonsterActionSelectorNode<TMonster>
    {
    }
}
