/*
 * Base for network components that trigger three skills and report each use to listeners kept in
 * plain lists. Subclasses implement the Use methods and call the matching Invoke method, and all
 * listeners are cleared when the object despawns.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Netcode;

namespace Obriren.Entity
{
    /// <summary>
    /// Listeners are held until they unsubscribe or the object despawns, so a lambda or method
    /// group that nothing else references keeps receiving the events.
    /// </summary>
    public abstract class BaseNetworkAttackSynchronizer : NetworkBehaviour
    {
        private readonly List<Skill1Use> _skill1UseListeners = new();
        private readonly List<Skill2Use> _skill2UseListeners = new();
        private readonly List<OnUltimateSkillUse> _ultimateSkillUseListeners = new();

        public event Skill1Use OnSkill1Use
        {
            // Add does not check for duplicates, so a handler added twice runs twice per use.
            add => _skill1UseListeners.Add(value);
            // Removes every entry equal to the handler.
            remove => _skill1UseListeners.RemoveAll(handler => handler == value);
        }

        public event Skill2Use OnSkill2Use
        {
            add => _skill2UseListeners.Add(value);
            remove => _skill2UseListeners.RemoveAll(handler => handler == value);
        }

        public event OnUltimateSkillUse OnUltimateSkillUse
        {
            add => _ultimateSkillUseListeners.Add(value);
            remove => _ultimateSkillUseListeners.RemoveAll(handler => handler == value);
        }

        [UsedImplicitly]
        public abstract void UseSkill1();

        [UsedImplicitly]
        public abstract void UseSkill2();

        [UsedImplicitly]
        public abstract void UseUltimateSkill();

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            // Clearing after the base call drops every listener, so subscribers must subscribe
            // again if the object spawns anew.
            _skill1UseListeners.Clear();
            _skill2UseListeners.Clear();
            _ultimateSkillUseListeners.Clear();
        }

        protected void InvokeSkill1UseListeners()
        {
            // Handlers run in subscription order and must not subscribe or unsubscribe on this
            // event while running, since a List enumerator throws if the list changes.
            foreach (Skill1Use handler in _skill1UseListeners)
            {
                handler();
            }
        }
        
        protected void InvokeSkill2UseListeners()
        {
            foreach (Skill2Use handler in _skill2UseListeners)
            {
                handler();
            }
        }
        
        protected void InvokeUltimateSkillUse()
        {
            foreach (OnUltimateSkillUse handler in _ultimateSkillUseListeners)
            {
                handler();
            }
        }
    }
}
