/*
 * Base for monster actions that run as a coroutine on their monster. Prepare starts
 * ExecuteAsyncInternal, and the action counts as finished once the coroutine reference is cleared,
 * either by normal completion or by Finish.
 */
using System;
using System.Collections;
using Obriren.Entity.Actions;
using UnityEngine;

namespace Obriren.Entity.Monster
{
    [Serializable]
    public abstract class BaseMonsterAction<TMonster> : BaseEntityAction, IMonsterAction where TMonster : MonoBehaviour, IMonster
    {
        protected readonly TMonster _entity;

        /// <summary>
        /// Compared by SafeUpdateAction: a running action with a higher value keeps its place.
        /// </summary>
        [SerializeField]
        protected int _priority;

        protected BaseMonsterAction(TMonster entity, string name, int priority, bool enabled = true) : base(name, enabled)
        {
            _entity = entity;
            _priority = priority;
        }

        public int Priority => _priority;

        /// <summary>
        /// Finished means no coroutine is held, so an action that was never prepared also counts as
        /// finished.
        /// </summary>
        public bool IsFinished => _coroutine is null;

        private Coroutine _coroutine;

        public override bool TryExecute()
        {
            return true;
        }

        public void Prepare()
        {
            _coroutine = _entity.StartCoroutine(ExecuteAsync());
        }

        public void Finish()
        {
            if (_coroutine is not null)
            {
                _entity.StopCoroutine(_coroutine);
            }
            _coroutine = null;
        }

        /// <summary>
        /// OnAfterExecute runs only on normal completion; an action stopped through Finish skips
        /// it.
        /// </summary>
        private IEnumerator ExecuteAsync()
        {
            yield return ExecuteAsyncInternal();
            _coroutine = null;
            OnAfterExecute();
        }

        protected virtual void OnAfterExecute()
        {
        }

        protected abstract IEnumerator ExecuteAsyncInternal();
    }
}
