using System.Collections.Generic;

namespace Obriren.Entity
{
    public interface IAttackDataModifierManager : IEnumerable<IAttackDataModifier>
    {
        void AddModifier(IAttackDataModifier modifier);

        void RemoveModifier(IAttackDataModifier modifier);

        void RemoveAllModifiers<TAttackDataModifier>() where TAttackDataModifier : IAttackDataModifier;
    }
}
