/*
 * Extends the monster profile with a stagger threshold and a recovery duration, both read-only
 * after construction.
 */
using System;
using Obriren.Entity.Monster.Implementations;
using Obriren.Network.MessageQueue;
using Obriren.Network.MessageQueue.Implementations;
using Unity.Netcode;
using UnityEngine;
using Utility.Attributes;

namespace Obriren.Entity.Monster
{
    [Serializable]
    public class BossMonsterProfile : MonsterProfile
    {
        /// <summary>
        /// The Min attributes bound these fields only when they are edited in the Unity Inspector;
        /// the constructor stores whatever values it is given.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _staggerPoint;

        [SerializeField]
        [Min(0.01f)]
        private float _staggerRecoveryDuration;

        public BossMonsterProfile(int healthPoint, float moveSpeed, float attackPoint, float attackCooldown, string name, float staggerPoint, float staggerRecoveryDuration) : base(healthPoint, moveSpeed, attackPoint, attackCooldown, name)
        {
            _staggerPoint = staggerPoint;
            _staggerRecoveryDuration = staggerRecoveryDuration;
        }

        public float StaggerPoint
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get => _staggerPoint;
        }

        public float StaggerRecoveryDuration
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get => _staggerRecoveryDuration;
        }
    }
}
