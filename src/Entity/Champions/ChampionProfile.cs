/*
 * Holds a champion's base stats as plain data that Unity can serialize and show in the inspector.
 * The getters are read-only, so the values come only from serialization or from the constructor.
 */
using System.Runtime.CompilerServices;
using UnityEngine;


namespace Obriren.Entity.Champions
{
    [System.Serializable]
    public class ChampionProfile
    {
        #region Data Members


        /// <summary>
        /// The Min attributes clamp values entered in the inspector only; the constructor stores
        /// its arguments as given, so code can still pass values below these limits, such as 0
        /// health.
        /// </summary>
        [SerializeField, Min(1f)] int _healthPoint;
        [SerializeField, Min(0.01f)] float _moveSpeed;
        [SerializeField, Min(0.01f)] float _physicalAttackPoint;
        [SerializeField, Min(0.01f)] float _magicAttackPoint;
        [SerializeField, Min(0f)] int _cooldownDecrement;
        [SerializeField, Min(1f)] int _attackSpeed;
        #endregion Data Members


        #region Constructor
        /// <summary>
        /// Argument order differs from field order: magicAttackPoint comes last, after attackSpeed,
        /// so positional calls must follow this signature.
        /// </summary>
        public ChampionProfile(int healthPoint, float moveSpeed, float physicalAttackPoint, int cooldownDecrement, int attackSpeed, float magicAttackPoint)
        {
            _healthPoint = healthPoint;
            _moveSpeed = moveSpeed;
            _physicalAttackPoint = physicalAttackPoint;
            _cooldownDecrement = cooldownDecrement;
            _attackSpeed = attackSpeed;
            _magicAttackPoint = magicAttackPoint;
        }
        #endregion Constructor


        #region Accessors


        /// <summary>
        /// Getters only; nothing in this class changes a stat after construction or
        /// deserialization.
        /// </summary>
        public int HealthPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _healthPoint;

        }

        public float MoveSpeed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _moveSpeed;
        }

        public float PhysicalAttackPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _physicalAttackPoint;
        }

        public float MagicAttackPoint
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _magicAttackPoint;
        }

        public int CooldownDecrement
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _cooldownDecrement;
        }

        public int AttackSpeed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _attackSpeed;
        }
        #endregion Accessors
    }
}
