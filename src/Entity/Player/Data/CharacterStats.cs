/*
 * Per-character tuning for health, movement, dash and combat stats. The Min and Range attributes
 * clamp values in the inspector, so critChance stays between 0 and 1.
 */
using UnityEngine;

namespace Obriren.Entity.Player.Data
{
    [CreateAssetMenu(menuName = "Obriren/Player/Character Stats")]
    public sealed class CharacterStats : ScriptableObject
    {
        [Header("Basic Stat")]
        [Min(1)] public int maxHP = 100;
        [Min(0)] public float moveSpeed = 5f;
        [Min(0)] public float acceleration = 20f;
        [Min(0)] public float dashDistance = 4f;

        [Header("Combat Stat")]
        [Min(0)] public int physicalAtk = 10;
        [Min(0)] public int magicAtk = 10;
        [Range(0, 1)] public float critChance = .10f;
        [Min(1)] public float critDamage = 1.5f;
    }
}
