using System;
using System.Collections.Generic;

namespace Obriren.Entity.Actions
{
    public interface IEntityActionManager
    {
        IReadOnlyList<IEntityAction> Actions { get; }

        /// <summary>
        /// The first action with the name, or null when there is none.
        /// </summary>
        IEntityAction GetAction(string name);

        void AddAction(IEntityAction action);

        void RemoveAction(IEntityAction action);

        void RemoveIf(Predicate<IEntityAction> predicate);
    }
}
