/*
 * Registry of character stats and weapon assets, so each can be referred to by a ushort position.
 * The last enabled catalog becomes Instance, and Safe loads the asset named PlayerCatalog from
 * Resources when none is loaded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenu(menuName = "Obriren/Player/Player Catalog")]
    public class PlayerCatalog : ScriptableObject
    {
        public List<CharacterStats> statsList;
        public List<WeaponData> weaponList;
        public static PlayerCatalog Instance { get; private set; }

        private void OnEnable() => Instance = this;

        public static PlayerCatalog Safe()
        {
            if (!Instance)
                Instance = (PlayerCatalog)Resources.Load("PlayerCatalog", typeof(PlayerCatalog));

            return Instance;
        }

        /// <summary>
        /// An index past the end of the list gives null instead of throwing.
        /// </summary>
        public CharacterStats GetStats(ushort id) =>
        id < statsList.Count ? statsList[id] : null;

        public WeaponData GetWeapon(ushort id) =>
            id < weaponList.Count ? weaponList[id] : null;

        public ushort IndexOf(CharacterStats so) => (ushort)statsList.IndexOf(so);
        public ushort IndexOf(WeaponData so) => (ushort)weaponList.IndexOf(so);
    }
}
