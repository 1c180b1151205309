/*
 * Combo tuning for a weapon: lists of per-hit damages and timing windows, plus the reset delay.
 * The read-only properties expose the lists without Add or Remove.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenu(menuName = "Obriren/Player/Combo Data")]
    public sealed class ComboData : ScriptableObject
    {
        [SerializeField] private List<float> _damages = new() { 10 };
        [SerializeField] private List<float> _windows = new() { .25f };
        [SerializeField] private float _comboResetDelay = 1f;

        public IReadOnlyList<float> Damages => _damages;
        public IReadOnlyList<float> Windows => _windows;
        public float ComboResetDelay => _comboResetDelay;
    }
}
