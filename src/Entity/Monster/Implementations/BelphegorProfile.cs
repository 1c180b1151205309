/*
 * Holds a boss profile's serialized stats plus two extra values, a groggy point and a groggy
 * recovery duration. Both extras are exposed read-only, and the constructor forwards the shared
 * stats to BossMonsterProfile and stores the two extras itself.
 */
using System;
using System.Runtime.CompilerServices;
using Obriren.Entity.Animation;
using Obriren.Entity.Items;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Obriren.Entity.Monster.Implementations
{
    [Serializable]
    public class BelphegorProfile : BossMonsterProfile
    {
        [SerializeField] [Min(0.01f)] private float _groggyPoint;

        [SerializeField] [Min(0.01f)] private float _groggyRecoveryDuration;

        /// <summary>
        /// This constructor takes name after the stagger values but passes it to the base ahead of
        /// them, so callers must follow this class's parameter order, not the base's.
        /// </summary>
        public BelphegorProfile(int healthPoint, float moveSpeed, float attackPoint, float attackCooldown,
            float staggerPoint, float staggerRecoveryDuration, string name, float groggyPoint,
            float groggyRecoveryDuration) : base(healthPoint, moveSpeed, attackPoint, attackCooldown, name,
            staggerPoint, staggerRecoveryDuration)
        {
            _groggyPoint = groggyPoint;
            _groggyRecoveryDuration = groggyRecoveryDuration;
        }

        #region Properties

        public float GroggyPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _groggyPoint;
        }

        public float GroggyRecoveryDuration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _groggyRecoveryDuration;
        }

        #endregion
    }
}
