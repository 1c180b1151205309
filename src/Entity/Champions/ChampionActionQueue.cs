namespace Obriren.Entity.Champions
{
    /// <summary>
    /// Action executor required queue to handle which action does run (interrupted by high priority action or queue up by low priority action).
    /// </summary>
    public sealed class ChampionActionQueue
    {
        #region Data Members

        IChampionAction _action = null;
        #endregion Data Members


        #region Method


        /// <summary>
        /// Reads the pending action without removing it; action is null whenever this returns
        /// false.
        /// </summary>
        public bool TryPeek(out IChampionAction action)
        {
            action = _action;
            return _action != null;
        }


        /// <summary>
        /// Removes and returns the pending action, leaving the slot empty so the next Prepare
        /// accepts any priority of zero or more.
        /// </summary>
        public bool TryPop(out IChampionAction action)
        {
            if (_action == null)
            {
                action = null;
                return false;
            }
            action = _action;
            _action = null;
            return true;
        }


        /// <summary>
        /// Prepare action to the queue before execution. The high priority action will replace the low priority action, otherwise the low priority action will be rejected.
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public bool Prepare(IChampionAction action)
        {
            // An empty slot counts as priority -1, so any action with priority 0 or higher is
            // accepted into it.
            var priority = _action?.Priority ?? -1;
            // Equal priority is rejected too, so a second action of the same priority never
            // replaces the one already waiting.
            if (action.Priority <= priority) return false;
            _action = action;
            return true;
        }
        #endregion Method
    }
}
