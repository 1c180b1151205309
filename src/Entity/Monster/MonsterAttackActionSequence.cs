/*
 * Plays a monster attack as a set of timed events that run beside one or more animation states.
 * Events are added through chained AddEvent overloads: AttackData applied at a time, a plain
 * callback, or a callback that returns a coroutine. StartCoroutine launches a wrapper that starts
 * the animations and every event coroutine in the same frame, so each event's time counts from the
 * start of the sequence. The wrapper registers the event coroutines with the monster's registry
 * and finishes once all events and the animation are done.
 */
using System.Collections;
using Obriren.Entity.Animation;
using UnityEngine;
using Debug = UnityEngine.Debug;
using System;
using System.Collections.Generic;
using System.Linq;
 
namespace Obriren.Entity.Monster {
 
    /// <summary>
    /// A lightweight sequence for monster attacks that reduces code duplication
    /// </summary>
    /// <typeparam name="TMonster">The monster type</typeparam>
    public class MonsterAttackActionSequence<TMonster> where TMonster : MonoBehaviour, IMonster {
        
        /// <summary>
        /// Holds the event coroutines of the most recent run; empty before the first run.
        /// </summary>
        public IEnumerable<Coroutine> Coroutines => _coroutines;
 
        public MonsterAttackActionSequence(params string[] animationStates) {
            _animationStates = animationStates;
        }
 
        public MonsterAttackActionSequence<TMonster> AddEvent(float time, AttackData attackData) {
            _events.Add(new AttackEvent(time, attackData));
            return this;
        }
 
        public MonsterAttackActionSequence<TMonster> AddEvent(float time, Action<TMonster> operationGenerator) {
            _events.Add(new OperationEvent(time, operationGenerator));
            return this;
        }
 
        public MonsterAttackActionSequence<TMonster> AddEvent(float time, Func<TMonster, IEnumerator> asyncOperationGenerator) {
            _events.Add(new AsyncOperationEvent(time, asyncOperationGenerator));
            return this;
        }
 
        /// <summary>
        /// The returned coroutine completes after all events and the animations. Stopping it does
        /// not stop the separately started event coroutines, so they are handed to the registry to
        /// be stopped on their own.
        /// </summary>
        public Coroutine StartCoroutine(TMonster entity, MonsterActionCoroutineRegistry<TMonster> coroutineRegistry) {
            return entity.StartCoroutine(Sequence());
            
            IEnumerator Sequence() {
                var animationSynchronizer = entity.AnimationSynchronizer;
                var animationAwaitable =  entity
                    .StartCoroutine(animationSynchronizer.StartAnimationsAsync(_animationStates, true));
                
                // All events start together, so with events at 0.5 and 0.7 s the second fires 0.2
                // s after the first, not 0.7 s after it.
                _coroutines = _events
                    .Select((e) => e.StartCoroutine(entity))
                    .ToArray();
                
                // Replaces whatever the registry held; the animation coroutine is not registered.
                coroutineRegistry.Register(_coroutines);
                
                // Waiting on each in turn still ends when the longest event finishes, since all of
                // them are already running.
                foreach (var coroutine in _coroutines) {
                    yield return coroutine;
                }
                
                yield return animationAwaitable;
            }
        }
 
        private readonly string[] _animationStates;
        private readonly List<ICoroutineStarter> _events = new List<ICoroutineStarter>();
        private Coroutine[] _coroutines = Array.Empty<Coroutine>();
 
        private interface ICoroutineStarter {
            Coroutine StartCoroutine(TMonster entity);
        }
 
        private abstract class BaseAsyncOperationEvent : ICoroutineStarter {
            
            protected BaseAsyncOperationEvent(float time) {
                _time = time;
            }
            
            public Coroutine StartCoroutine(TMonster entity) {
                return entity.StartCoroutine(GetAsyncOperation(entity));
            }
 
            protected abstract IEnumerator GetAsyncOperation(TMonster entity);
 
            protected readonly float _time;
        }
 
        private class AttackEvent : BaseAsyncOperationEvent {
            public AttackEvent(float time, AttackData attackData) : base(time) {
                _attackData = attackData;
            }
 
            protected override IEnumerator GetAsyncOperation(TMonster entity) {
                // Attack is called Delay seconds early so its effect lands at _time: with a time
                // of 0.57 and a Delay of 0.1, the call happens at 0.47 s and the coroutine ends at
                // 0.57 plus Duration.
                yield return new WaitForSeconds(_time - _attackData.Delay);
                entity.Attack(_attackData);
                yield return new WaitForSeconds(_attackData.Delay);
                yield return new WaitForSeconds(_attackData.Duration);
            }
 
            private readonly AttackData _attackData;
        }
 
        private class OperationEvent : BaseAsyncOperationEvent {
            public OperationEvent(float time, Action<TMonster> operationGenerator) : base(time) {
                _operationGenerator = operationGenerator;
            }
 
            protected override IEnumerator GetAsyncOperation(TMonster entity) {
                yield return new WaitForSeconds(_time);
                _operationGenerator(entity);
                // Waits one more frame after the callback before ending.
                yield return null;
            }
 
            private readonly Action<TMonster> _operationGenerator;
        }
 
        private class AsyncOperationEvent : BaseAsyncOperationEvent {
            public AsyncOperationEvent(float time, Func<TMonster, IEnumerator> asyncOperationGenerator) : base(time) {
                _asyncOperationGenerator = asyncOperationGenerator;
            }
 
            protected override IEnumerator GetAsyncOperation(TMonster entity) {
                yield return new WaitForSeconds(_time);
                // The generated enumerator is nested, so this event ends only when that operation
                // ends.
                yield return _asyncOperationGenerator(entity);
            }
 
            private readonly Func<TMonster, IEnumerator> _asyncOperationGenerator;
        }
    }
}
