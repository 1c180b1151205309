/*
 * Holds a monster's base stats (health, move speed, attack power, attack cooldown and name) as
 * serialized fields. They can be edited in the Unity Inspector or set through the constructor, and
 * are exposed read-only.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
 
namespace Obriren.Entity.Monster {
 
    [Serializable]
    public class MonsterProfile {
        /// <summary>
        /// Min clamps values only in the Inspector; the constructor copies its arguments as given,
        /// so a 0 passed there stays 0.
        /// </summary>
        [SerializeField]
        [Min(1)]
        private int _healthPoint;
        [SerializeField]
        [Min(0.01f)]
        private float _moveSpeed;
        [SerializeField]
        [Min(0.01f)]
        private float _attackPoint;
        [SerializeField]
        [Min(0.01f)]
        private float _attackCooldown;
        /// <summary>
        /// Name has no minimum and may be left empty or null.
        /// </summary>
        [SerializeField]
        private string _name;
 
        public int HealthPoint {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _healthPoint;
        }
        public float MoveSpeed {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _moveSpeed;
        }
        public float AttackPoint {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackPoint;
        }
        public float AttackCooldown {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackCooldown;
        }
        public string Name {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _name;
        }
        
        /// <summary>
        /// Lets code build a profile without the Inspector; no range checks apply here.
        /// </summary>
        public MonsterProfile(int healthPoint, float moveSpeed, float attackPoint, float attackCooldown, string name) {
            _healthPoint = healthPoint;
            _moveSpeed = moveSpeed;
            _attackPoint = attackPoint;
            _attackCooldown = attackCooldown;
            _name = name;
        }
    }
}
