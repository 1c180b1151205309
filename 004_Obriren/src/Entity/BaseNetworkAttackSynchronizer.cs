using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Netcode;

namespace Obriren.Entity
{
    /// <summary>
    /// Listeners are held through weak references, so this component keeps no delegate alive. A
    /// handler whose target has been collected is skipped without being called.
    /// </summary>
    public abstract class BaseNetworkAttackSynchronizer : NetworkBehaviour
    {
        private readonly List<WeakReference<Skill1Use>> _skill1UseListeners = new();
        private readonly List<WeakReference<Skill2Use>> _skill2UseListeners = new();
        private readonly List<WeakReference<OnUltimateSkillUse>> _ultimateSkillUseListeners = new();

        public event Skill1Use OnSkill1Use
        {
            add => _skill1UseListeners.Add(new WeakReference<Skill1Use>(value));
            // Removes every entry equal to the handler; entries that were already collected are
            // left in the list.
            remove => _skill1UseListeners.RemoveAll(listener => listener.TryGetTarget(out var handler) && handler == value);
        }

        public event Skill2Use OnSkill2Use
        {
            add => _skill2UseListeners.Add(new WeakReference<Skill2Use>(value));
            remove => _skill2UseListeners.RemoveAll(listener => listener.TryGetTarget(out var handler) && handler == value);
        }

        public event OnUltimateSkillUse OnUltimateSkillUse
        {
            add => _ultimateSkillUseListeners.Add(new WeakReference<OnUltimateSkillUse>(value));
            remove => _ultimateSkillUseListeners.RemoveAll(listener => listener.TryGetTarget(out var handler) && handler == value);
        }

        [UsedImplicitly]
        public abstract void UseSkill1();

        [UsedImplicitly]
        public abstract void UseSkill2();

        [UsedImplicitly]
        public abstract void UseUltimateSkill();

        /// <summary>
        /// Despawning drops every listener, so subscriptions do not carry over a respawn.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            _skill1UseListeners.Clear();
            _skill2UseListeners.Clear();
            _ultimateSkillUseListeners.Clear();
        }

        /// <summary>
        /// Listeners run in the order they subscribed; a handler that subscribes or unsubscribes
        /// during this loop makes the foreach throw.
        /// </summary>
        protected void InvokeSkill1UseListeners()
        {
            foreach (WeakReference<Skill1Use> listener in _skill1UseListeners)
            {
                if (listener.TryGetTarget(out var handler))
                {
                    handler();
                }
            }
        }
        
        protected void InvokeSkill2UseListeners()
        {
            foreach (WeakReference<Skill2Use> listener in _skill2UseListeners)
            {
                if (listener.TryGetTarget(out var handler))
                {
                    handler();
                }
            }
        }
        
        protected void InvokeUltimateSkillUse()
        {
            foreach (WeakReference<OnUltimateSkillUse> listener in _ultimateSkillUseListeners)
            {
                if (listener.TryGetTarget(out var handler))
                {
                    handler();
                }
            }
        }
    }
}
