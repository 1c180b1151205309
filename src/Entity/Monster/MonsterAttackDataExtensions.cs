/*
 * Builds AttackData for a monster's attack. It stamps the data with the monster's network object
 * id and the current server time and copies the other fields from the options.
 */
using System.Runtime.CompilerServices;
using Obriren.Entity.Monster.Implementations;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Monster
{
    public static class MonsterAttackDataExtensions
    {
        public static AttackData CreateAttackData<TMonster>(this TMonster entity, AttackDataOptions options, bool useTranspose = true)
            where TMonster : NetworkBehaviour, IMonster
        {
            var id = entity.NetworkObjectId;
            var timestamp = entity.NetworkManager.ServerTime.Time;
            // With useTranspose, the option's position goes through MonsterUtility.Transpose
            // together with the monster; otherwise it is used as given.
            var position = useTranspose ? MonsterUtility.Transpose(entity,options.Position) : options.Position;
            return new AttackData(id, timestamp, options.SpriteType, position, options.Rotation,
                options.Damage, options.Scale, options.Type, options.Targets, options.Delay, options.Duration,
                options.IsVisible, options.IsLocal, options.ShowsDelay, options.HitEffectSoundPath, options.Knockback, options.StaggerCoefficient, options.HitVfxEffectAnimations);
        }
    }
}
