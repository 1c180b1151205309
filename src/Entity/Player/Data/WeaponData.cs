/*
 * Read-only view of a weapon asset: its id string, its combo tuning and the ability set holding
 * its skills.
 */
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenuAttribute(menuName = "Obriren/Player/Weapon Data")]
    public sealed class WeaponData : ScriptableObject
    {
        [SerializeField] private string _weaponId;
        [SerializeField] private ComboData _comboData;
        [SerializeField] private AbilitySet _abilitySet;

        public string WeaponId => _weaponId;
        public ComboData ComboData => _comboData;
        public AbilitySet AbilitySet => _abilitySet;
    }
}
