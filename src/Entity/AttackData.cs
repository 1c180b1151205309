using System;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity
{
    /// <summary>
    /// Represents attack data used by melee, ranged and other attacks for damaging entities.
    /// </summary>
    public struct AttackData : INetworkSerializable, IFormattable, IEquatable<AttackData>
    {
        /// <summary>
        /// The id of the owner of the projectile attack.
        /// </summary>
        private ulong _entityId;

        /// <summary>
        /// The server time when the projectile attack was started.
        /// </summary>
        private double _serverTime;

        /// <summary>
        /// The id of the main attack animation.
        /// In the animator the correct attack behavior must be called from this value.
        /// </summary>
        private int _attackTypeHash;

        /// <summary>
        /// The spawn position of the attack.
        /// </summary>
        private Vector3 _position;

        /// <summary>
        /// The angle of the attack direction.
        /// </summary>
        private float _rotation;

        /// <summary>
        /// The amount of damage given by the attack.
        /// </summary>
        private float _damage;

        /// <summary>
        /// The size of the attack collider.
        /// </summary>
        private Vector2 _scale;

        /// <summary>
        /// The attack type being made.
        /// </summary>
        private AttackDataType _type;

        /// <summary>
        /// The entities the attack will interact with.
        /// </summary>
        private AttackTargets _targets;

        /// <summary>
        /// Delay before the attack is activated.
        /// </summary>
        private float _delay;

        /// <summary>
        /// The duration of the active attack state.
        /// </summary>
        private float _duration;

        /// <summary>
        /// Determines whether the attack can be seen or not.
        /// </summary>
        private bool _isVisible;

        /// <summary>
        /// Determines if the attack is local.
        /// </summary>
        private bool _isLocal;

        /// <summary>
        /// Should the attack show a colored warning that it will damage the player.
        /// </summary>
        private bool _showsDelay;

        /// <summary>
        /// The path to the sound effect played when the attack hits something.
        /// </summary>
        private string _hitSoundEffectPath;
        
        /// <summary>
        /// The knockback applied to the projectile if it hits a target.
        /// </summary>
        private float _knockback;

        /// <summary>
        /// The movement multiplier used when staggering.
        /// Only use values between 0 and 1.
        /// </summary>
        private float _staggerCoefficient;

        /// <summary>
        /// The animation names for vfx shown on the target when the attack hits.
        /// </summary>
        private string _hitVfxEffectAnimations;

        /// <summary>
        /// Creates new attack data with the given parameters.
        /// </summary>
        /// <param name="position">The spawn position.</param>
        /// <param name="rotation">The attack direction angle.</param>
        /// <param name="damage">The amount of damage given by the attack.</param>
        /// <param name="range">The attack collider scale.</param>
        /// <param name="duration">The duration of the hit state.</param>
        public AttackData(ulong entityId, double serverTime, int attackTypeHash, Vector3 position, float rotation, float damage, float range, float duration)
        {
            // A struct constructor must assign every field before it returns, so the fields this
            // overload does not take still get explicit defaults here.
            _entityId = entityId;
            _serverTime = serverTime;
            _attackTypeHash = attackTypeHash;
            _damage = damage;
            // A single range gives a square collider, for example range 2 becomes a scale of (2,
            // 2).
            _scale = new Vector2(range, range);
            _position = position;
            _rotation = rotation;
            _type = AttackDataType.Single;
            // With the short constructor the attack starts with no targets, and the caller sets
            // Targets afterwards if it needs any.
            _targets = AttackTargets.None;
            _delay = 0f;
            _duration = duration;
            // Empty rather than null, so the serializer and the callers always get a string.
            _hitSoundEffectPath = String.Empty;
            _isVisible = true;
            _isLocal = false;
            _showsDelay = true;
            _knockback = 0f;
            // A multiplier of 1 leaves movement unchanged, so the attack does not slow the target
            // unless a caller lowers it.
            _staggerCoefficient = 1f;
            // Kept as an empty string so that the Split in HitVfxEffectAnimations returns an empty
            // array instead of being called on null.
            _hitVfxEffectAnimations = String.Empty;
        }

        /// <summary>
        /// Creates new attack data with the given parameters.
        /// </summary>
        /// <param name="position">The spawn position.</param>
        /// <param name="rotation">The attack direction angle.</param>
        /// <param name="damage">The amount of damage given by the attack.</param>
        /// <param name="scale">The attack collider scale.</param>
        /// <param name="type">The attack type being made.</param>
        /// <param name="targets">The entities the attack will interact with.</param>
        /// <param name="delay">Delay before the attack is activated.</param>
        /// <param name="duration">The duration of the active attack state.</param>
        /// <param name="isVisible">If the attack should be visible.</param>
        /// <param name="isLocal">If the attack is local.</param>
        /// <param name="showsDelay">Should the attack show a colored warning that it will damage the player.</param>
        /// <param name="hitSoundEffectPath">The path to the sound effect played when the attack hits something.</param>
        /// <param name="knockback">The knockback applied to the attack if it hits a target.</param>
        /// <param name="staggerCoefficient">The movement multiplier used when staggering.</param>
        /// <param name="hitVfxEffectAnimations">The animation names for vfx shown on the target when the attack hits.</param>
        public AttackData(
            ulong entityId,
            double serverTime,
            int attackTypeHash,
            Vector3 position,
            float rotation,
            float damage,
            Vector2 scale,
            AttackDataType type,
            AttackTargets targets,
            float delay,
            float duration,
            bool isVisible = true,
            bool isLocal = false,
            bool showsDelay = true,
            string hitSoundEffectPath = null,
            float knockback = 0f,
            float staggerCoefficient = 1f,
            string[] hitVfxEffectAnimations = null)
        {
            _entityId = entityId;
            _serverTime = serverTime;
            _attackTypeHash = attackTypeHash;
            _position = position;
            _rotation = rotation;
            _damage = damage;
            _scale = scale;
            _type = type;
            _targets = targets;
            _delay = delay;
            _duration = duration;
            // A missing sound path is stored as an empty string, the same as in the short
            // constructor.
            _hitSoundEffectPath = hitSoundEffectPath ?? String.Empty;
            _isVisible = isVisible;
            _isLocal = isLocal;
            _showsDelay = showsDelay;
            _knockback = knockback;
            _staggerCoefficient = staggerCoefficient;
            // The names are stored as one "|"-joined string so they go over the network as a
            // single value. For example {"Slash", "Spark"} is stored as "Slash|Spark", and null is
            // stored as "". A name must not contain "|", because reading splits on it.
            _hitVfxEffectAnimations = String.Join("|", hitVfxEffectAnimations ?? Array.Empty<string>());
        }

        /// <summary>
        /// The id of the owner of the projectile attack.
        /// </summary>
        public readonly ulong EntityId
        {
            // Inlining is only a hint to the JIT. The getter behaves the same either way.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _entityId;
        }

        /// <summary>
        /// The server time when the projectile attack was fired.
        /// </summary>
        public readonly double ServerTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _serverTime;
        }

        /// <summary>
        /// The id of the main attack animation.
        /// In the animator the correct attack behavior must be called from this value.
        /// </summary>
        public int AttackTypeHash
        {
            // A readonly getter can be called on a readonly or "in" instance without the struct
            // being copied first.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _attackTypeHash;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _attackTypeHash = value;
        }

        /// <summary>
        /// The spawn position of the attack.
        /// </summary>
        public Vector3 Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _position;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _position = value;
        }

        /// <summary>
        /// The angle of the attack direction.
        /// </summary>
        public float Rotation
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _rotation;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _rotation = value;
        }

        /// <summary>
        /// The amount of damage given by the projectile.
        /// </summary>
        public float Damage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _damage;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _damage = value;
        }

        /// <summary>
        /// The size of the attacks collider.
        /// </summary>
        public float Range => _scale.x;

        /// <summary>
        /// The size of the attack collider.
        /// </summary>
        public Vector2 Scale
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _scale;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _scale = value;
        }

        /// <summary>
        /// The attack type being made.
        /// </summary>
        public AttackDataType Type
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _type;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _type = value;
        }

        /// <summary>
        /// The entities the attack will interact with.
        /// </summary>
        public AttackTargets Targets
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _targets;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _targets = value;
        }

        /// <summary>
        /// Delay before the attack is activated.
        /// </summary>
        public float Delay
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _delay;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _delay = value;
        }

        /// <summary>
        /// The duration of the active attack state.
        /// </summary>
        public float Duration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _duration;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _duration = value;
        }
        
        /// <summary>
        /// Determines whether the attack can be seen or not.
        /// </summary>
        public bool IsVisible
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _isVisible;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _isVisible = value;
        }

        /// <summary>
        /// Determines if the attack is local.
        /// </summary>
        public bool IsLocal
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _isLocal;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _isLocal = value;
        }

        /// <summary>
        /// Should the attack show a colored warning that it will damage the player.
        /// </summary>
        public bool ShowsDelay
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _showsDelay;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _showsDelay = value;
        }

        /// <summary>
        /// The path to the sound effect played when the attack hits something.
        /// </summary>
        public string HitEffectSoundPath
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _hitSoundEffectPath;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _hitSoundEffectPath = value;
        }
        
        /// <summary>
        /// The knockback applied to the projectile if it hits a target.
        /// </summary>
        public float Knockback
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _knockback;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _knockback = value;
        }

        /// <summary>
        /// The movement multiplier used when staggering.
        /// Only use values between 0 and 1.
        /// </summary>
        public float StaggerCoefficient
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _staggerCoefficient;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _staggerCoefficient = value;
        }

        /// <summary>
        /// The animation names for vfx shown on the target when the attack hits.
        /// </summary>
        public string[] HitVfxEffectAnimations
        {
            // Each read builds a new array. Empty entries are dropped, so {"A", "", "B"} reads
            // back as {"A", "B"}, and "" reads back as an empty array.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _hitVfxEffectAnimations.Split("|", StringSplitOptions.RemoveEmptyEntries);
            // The same "|" joining as the constructor, so names containing "|" are split apart
            // again on read.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _hitVfxEffectAnimations = String.Join("|", value);
        }

        #region Serialization and Value Equality methods

        /// <summary>
        /// Serializes and deserializes the state.
        /// </summary>
        /// <typeparam name="T">The NetworkState's <see cref="IReaderWriter"/>. See <see cref="IReaderWriter"/></typeparam>
        /// <param name="serializer">The <see cref="BufferSerializer{T}"/> modified by data inside the attack data</param>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The same method both writes and reads, so the field order here is the wire format.
            // Adding, removing or reordering a field changes it for every peer at once.
            serializer.SerializeValue(ref _entityId);
            serializer.SerializeValue(ref _serverTime);
            serializer.SerializeValue(ref _attackTypeHash);
            serializer.SerializeValue(ref _position);
            serializer.SerializeValue(ref _rotation);
            serializer.SerializeValue(ref _damage);
            serializer.SerializeValue(ref _scale);
            serializer.SerializeValue(ref _type);
            serializer.SerializeValue(ref _targets);
            serializer.SerializeValue(ref _delay);
            serializer.SerializeValue(ref _duration);
            serializer.SerializeValue(ref _isVisible);
            serializer.SerializeValue(ref _isLocal);
            serializer.SerializeValue(ref _showsDelay);
            // The string must not be null here. Both constructors replace null with an empty
            // string.
            serializer.SerializeValue(ref _hitSoundEffectPath);
            serializer.SerializeValue(ref _knockback);
            serializer.SerializeValue(ref _staggerCoefficient);
            // All vfx names travel as the single joined string.
            serializer.SerializeValue(ref _hitVfxEffectAnimations);
        }

        /// <summary>
        /// Creates a string with all of the attack data parameters.
        /// </summary>
        public override readonly string ToString()
        {
            // Only the identity, placement, damage, scale and duration are listed. Type, targets,
            // delay, flags, sound, knockback, stagger and vfx are left out.
            StringBuilder builder = new StringBuilder();
            builder.Append($"{nameof(EntityId)}: {_entityId}, ");
            builder.Append($"{nameof(ServerTime)}: {_serverTime}, ");
            builder.Append($"{nameof(AttackTypeHash)}: {_attackTypeHash}, ");
            builder.Append($"{nameof(Position)}: {_position}, ");
            builder.Append($"{nameof(Rotation)}: {_rotation}, ");
            builder.Append($"{nameof(Damage)}: {_damage}, ");
            builder.Append($"{nameof(Scale)}: {_scale}, ");
            builder.Append($"{nameof(Duration)}: {_duration}");
            return builder.ToString();
        }

        /// <summary>
        /// Calls <see cref="ToString"/> method.
        /// </summary>
        public readonly string ToString(string format, IFormatProvider formatProvider)
        {
            // The format string and provider are ignored. Numbers are formatted by the
            // interpolations in ToString() under the current culture.
            return ToString();
        }

        /// <summary>
        /// Checks if the two sets of attack data are equal.
        /// </summary>
        public bool Equals(AttackData other)
        {
            // Only entity id, server time, attack hash, damage, scale and duration are compared.
            // Two attacks that differ only in position, rotation, type, targets, delay, flags,
            // knockback, stagger, sound or vfx count as equal. Equals on float and double treats
            // NaN as equal to NaN.
            return _entityId == other._entityId &&
                   _serverTime.Equals(other.ServerTime) &&
                   _attackTypeHash == other._attackTypeHash &&
                   _damage.Equals(other._damage) &&
                   _scale.Equals(other._scale) &&
                   _duration.Equals(other._duration);
        }

        /// <summary>
        /// Checks if the other <see cref="object"/> is the same type and equals to this attack data.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Null or any other type gives false.
            return obj is AttackData other && Equals(other);
        }

        /// <summary>
        /// Hashes the data in attack data into an int value, which is used to check if state has changed.
        /// </summary>
        public override readonly int GetHashCode()
        {
            // These are the same six fields that Equals compares, so equal values always hash
            // alike. A field added to one of these methods must be added to the other.
            return HashCode.Combine(_entityId, _serverTime, _attackTypeHash, _damage, _scale, _duration);
        }

        #endregion
    }
}
