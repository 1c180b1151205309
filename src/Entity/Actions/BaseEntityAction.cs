using System;
using UnityEngine;

namespace Obriren.Entity.Actions
{
    /// <summary>
    /// Holds the name and the enabled flag; each action decides in TryExecute what a disabled state
    /// means for it.
    /// </summary>
    [Serializable]
    public abstract class BaseEntityAction : IEntityAction
    {
        [SerializeField]
        private string _name;

        [SerializeField]
        protected bool _enabled;

        protected BaseEntityAction(string name, bool enabled)
        {
            _name = name;
            _enabled = enabled;
        }

        public string Name => _name;

        public bool Enabled => _enabled;

        public void Enable()
        {
            _enabled = true;
        }

        public void Disable()
        {
            _enabled = false;
        }

        public abstract bool TryExecute();
    }
}
