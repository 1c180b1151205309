/*
 * Holds an integer counter that Increase and Decrease step by one, then pass the new value to each
 * registered callback in registration order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obriren.Sample.Localization
{
    [DisallowMultipleComponent]
    public class ValueState : MonoBehaviour
    {
        [SerializeField] private int _value;
        public int Value => _value;

        /// <summary>
        /// Backing list for the event: a handler added twice is called twice, and remove drops one
        /// occurrence.
        /// </summary>
        private readonly List<Action<int>> _onValueChangedCallbacks = new List<Action<int>>();

        public event Action<int> OnValueChanged
        {
            add => _onValueChangedCallbacks.Add(value);
            remove => _onValueChangedCallbacks.Remove(value);
        }

        public void Increase()
        {
            _value += 1;

            foreach (var callback in _onValueChangedCallbacks)
            {
                callback(_value);
            }
        }

        public void Decrease()
        {
            _value -= 1;

            foreach (var callback in _onValueChangedCallbacks)
            {
                callback(_value);
            }
        }
    }
}
