/*
 * Holds a summon's starting stats: health, move speed, attack and attack cooldown. BaseSummon
 * copies these values into network variables in Awake, so changing a profile afterwards does not
 * affect a summon already awake.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Obriren.Entity.Summon
{
    [System.Serializable]
    public class SummonProfile
    {
        /// <summary>
        /// Min limits values entered in the Inspector only; the constructor stores whatever it is
        /// given.
        /// </summary>
        [Min(1)]
        [SerializeField]
        private int _healthPoint;

        [Min(0.01f)]
        [SerializeField]
        private float _moveSpeed;

        [Min(0.01f)]
        [SerializeField]
        private float _attackPoint;

        [Min(0.01f)]
        [SerializeField]
        private float _attackCooldown;

        public SummonProfile(int healthPoint, float moveSpeed, float attackPoint, float attackCooldown)
        {
            this._healthPoint = healthPoint;
            this._moveSpeed = moveSpeed;
            this._attackPoint = attackPoint;
            this._attackCooldown = attackCooldown;
        }

        public int HealthPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._healthPoint;
        }

        public float MoveSpeed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._moveSpeed;
        }

        public float AttackPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._attackPoint;
        }

        public float AttackCooldown
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this._attackCooldown;
        }
    }
}
