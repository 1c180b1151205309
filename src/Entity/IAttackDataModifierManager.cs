/*
 * Holds attack data modifiers: AddModifier registers one, and enumerating yields the registered
 * ones.
 */
using System.Collections.Generic;

namespace Obriren.Entity
{
    public interface IAttackDataModifierManager : IEnumerable<IAttackDataModifier>
    {
        void AddModifier(IAttackDataModifier modifier);
    }
}
