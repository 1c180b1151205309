/*
 * Keeps a per-object list of attack data modifiers that other code adds, removes and enumerates.
 * AddModifier skips any modifier already present, so each modifier appears at most once, and the
 * list is emptied when the component is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public sealed class AttackDataModifierManager : NetworkBehaviour, IAttackDataModifierManager, IEnumerable<IAttackDataModifier>
    {
        private readonly List<IAttackDataModifier> _attackDataModifiers = new();

        public void AddModifier(IAttackDataModifier modifier)
        {
            // Contains uses equality, so a modifier that is already in the list, or one equal to
            // it, is ignored rather than added twice.
            if (_attackDataModifiers.Contains(modifier))
            {
                return;
            }

            _attackDataModifiers.Add(modifier);
        }

        public void RemoveModifier(IAttackDataModifier modifier)
        {
            _attackDataModifiers.Remove(modifier);
        }

        public void RemoveAllModifiers<TAttackDataModifier>() where TAttackDataModifier : IAttackDataModifier
        {
            // Removes every modifier whose runtime type is, or derives from, the type argument.
            _attackDataModifiers.RemoveAll(modifier => modifier is TAttackDataModifier);
        }

        public override void OnDestroy()
        {
            _attackDataModifiers.Clear();
            base.OnDestroy();
        }

        public IEnumerator<IAttackDataModifier> GetEnumerator()
        {
            return _attackDataModifiers.ToModifiable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
