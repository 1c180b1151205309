namespace Obriren.Entity.Monster
{
    /// <summary>
    /// Holds the one action a monster runs at a time.
    /// </summary>
    public interface IMonsterActionManager
    {
        IMonsterAction CurrentAction { get; }
    }
}
