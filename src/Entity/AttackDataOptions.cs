/*
 * Holds the settings for one attack as plain settable properties. The defaults make a new instance
 * visible and showing its delay, with a stagger coefficient of 1.
 */
using Obriren.Items;
using UnityEngine;

namespace Obriren.Entity
{
    public class AttackDataOptions
    {
        public int SpriteType { get; set; }

        public Vector3 Position { get; set; }

        public float Rotation { get; set; }

        public float Damage { get; set; }

        public Vector2 Scale { get; set; }

        public AttackDataType Type { get; set; }

        public AttackTargets Targets { get; set; }

        public float Delay { get; set; }

        public float Duration { get; set; }

        public bool IsLocal { get; set; }

        public float Knockback { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool ShowsDelay { get; set; } = true;

        public string HitEffectSoundPath { get; set; } = string.Empty;

        public float StaggerCoefficient { get; set; } = 1f;

        /// <summary>
        /// Starts as an empty array rather than null, so callers can loop over it without a null
        /// check.
        /// </summary>
        public string[] HitVfxEffectAnimations { get; set; } = new string[] { };
    }
}
