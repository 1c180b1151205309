namespace Obriren.Entity.Monster
{
    /// <summary>
    /// Builds one selector node of type TNode.
    /// </summary>
    public interface IMonsterSelectorNodeBuilder<TMonster, TNode>
        where TMonster : IMonster
        where TNode : IMonsterActionSelectorNode<TMonster>
    {
        TNode Build();
    }
}
