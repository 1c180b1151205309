/*
 * Groups a character's prefab with its stats and weapon assets.
 */
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenu(menuName = "Obriren/Player Profile")]
    public class PlayerProfile : ScriptableObject
    {
        public GameObject prefab;
        public CharacterStats stats;
        public WeaponData weapon;
    }
}
