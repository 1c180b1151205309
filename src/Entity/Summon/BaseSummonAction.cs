/*
 * Runs a summon action as a coroutine on its summon: Prepare starts ExecuteAsync, Finish stops it,
 * and IsFinished is true whenever no coroutine handle is held, including before the first Prepare.
 * When the subclass's ExecuteAsyncInternal completes, the handle is cleared and then
 * OnAfterExecute runs. BaseSummon.SafeUpdateAction reads Priority to decide whether a newer action
 * may replace a running one.
 */
using System.Collections;
using Obriren.Entity.Actions;
using UnityEngine;

namespace Obriren.Entity.Summon
{
    [System.Serializable]
    public abstract class BaseSummonAction<TSummon> : BaseEntityAction, ISummonAction where TSummon : BaseSummon
    {
        protected readonly TSummon _entity;

        [SerializeField] protected int _priority;

        private Coroutine _coroutine;

        protected BaseSummonAction(TSummon entity, string name, int priority, bool enabled = true)
            : base(name, enabled)
        {
            this._entity = entity;
            this._priority = priority;
        }

        public int Priority => _priority;
        public bool IsFinished => this._coroutine == null;

        public override bool TryExecute()
        {
            return true;
        }

        public void Prepare()
        {
            this._coroutine = this._entity.StartCoroutine(ExecuteAsync());
        }

        public void Finish()
        {
            if (this._coroutine != null)
            {
                this._entity.StopCoroutine(this._coroutine);
            }

            this._coroutine = null;
        }

        protected abstract IEnumerator ExecuteAsyncInternal();

        protected virtual void OnAfterExecute()
        {
        }

        private IEnumerator ExecuteAsync()
        {
            yield return this.ExecuteAsyncInternal();

            // Cleared first so OnAfterExecute already sees IsFinished as true.
            this._coroutine = null;
            OnAfterExecute();
        }
    }
}
