namespace Obriren.Entity.Monster
{
    /// <summary>
    /// Holds the one action a monster runs at a time.
    /// </summary>
    public interface IMonsterActionManager
    {
        IMonsterAction CurrentAction { get; }

        IMonsterAction GetAction(string actionName);

        /// <summary>
        /// Swaps in the action unless the running one has a higher priority.
        /// </summary>
        bool SafeUpdateAction(IMonsterAction action);

        /// <summary>
        /// Swaps in the action whatever the priority of the running one.
        /// </summary>
        bool InterruptUpdateAction(IMonsterAction action);
    }
}
