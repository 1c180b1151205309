using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;
 
namespace Obriren.Entity.Monster {
 
    /// <summary>
    /// Holds the coroutines of the running attack sequence so a hit or death can stop them all at
    /// once, on the entity that started them.
    /// </summary>
    public class MonsterActionCoroutineRegistry<TMonster> : IEnumerable<Coroutine>
        where TMonster : MonoBehaviour, IMonster {
 
        private const int Capacity = 32;
 
        private readonly TMonster _entity;
        private readonly Coroutine[] _coroutines;
        private int _count;
 
        public MonsterActionCoroutineRegistry(TMonster entity, int capacity = Capacity) {
            _entity = entity;
            _coroutines = new Coroutine[capacity];
            _count = 0;
        }
 
        /// <summary>
        /// Replaces the previous contents instead of appending. Slots past the new count are
        /// cleared. If more coroutines are passed than the capacity, the extras are not kept and
        /// the count stops at the capacity.
        /// </summary>
        public void Register(Coroutine[] coroutines) {
            for (var i = 0; i < _coroutines.Length; i++) {
                _coroutines[i] = null;
                if (i < coroutines.Length) {
                    _coroutines[i] = coroutines[i];
                }
            }
            
            _count = Mathf.Min(coroutines.Length, _coroutines.Length);
        }
 
        /// <summary>
        /// Stops only the first _count slots. Calling it again with nothing registered does
        /// nothing.
        /// </summary>
        public void StopAllCoroutines() {
            for (var i = 0; i < _count; i++) {
                _entity.StopCoroutine(_coroutines[i]);
                _coroutines[i] = null;
            }
 
            _count = 0;
        }
        
        /// <summary>
        /// Enumerates the whole backing array, including null slots beyond _count.
        /// </summary>
        public IEnumerator<Coroutine> GetEnumerator() {
            return ((IEnumerable<Coroutine>)_coroutines).GetEnumerator();
        }
 
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
