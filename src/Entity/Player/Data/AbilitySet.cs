/*
 * Asset holding the prefab and cooldown in seconds for a character's two skills and ultimate, read
 * by the skill handler.
 */
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenu(menuName = "Obriren/Player/Ability Set")]
    public sealed class AbilitySet : ScriptableObject
    {
        [System.Serializable]
        public struct SkillSlot
        {
            public GameObject prefab;
            public float cooldown;
        }

        public SkillSlot skill1;
        public SkillSlot skill2;
        public SkillSlot ultimate;
    }
}
