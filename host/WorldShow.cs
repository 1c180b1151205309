// The world part of "show": the game objects that matter, read from the project's public state:
// champions and monsters with position, health and what they are doing, items lying in the world,
// portals and chests, and the camera that is live.
using System.Globalization;
using System.IO;
using System.Linq;
using Obriren.Entity;
using Obriren.Entity.Champions;
using Obriren.Entity.Interactables;
using Obriren.Entity.Items;
using Obriren.Entity.Monster;
using Obriren.Entity.Player;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;

namespace Obriren.Host
{
    internal static class WorldShow
    {
        public static void Show(TextWriter o)
        {
            var lines = Engine.FindObjects<BaseChampion>(false).Select(Champion)
                .Concat(Engine.FindObjects<BehavioralNetworkEntityBehaviour>(false).OfType<IMonster>().Select(Monster))
                .Concat(Engine.FindObjects<NetworkItemEntity>(false).Select(i => $"item {i.Item?.Name.Render() ?? "(none)"} (id {i.Item?.Id}) at {At(i)}"))
                .Concat(Engine.FindObjects<Portal>(false).Select(p => $"portal at {At(p)}{(p.CanInteract ? "" : " [locked]")}"))
                .Concat(Engine.FindObjects<ItemChest>(false).Select(c => $"chest at {At(c)}"))
                .Concat(Engine.FindObjects<CinemachineCamera>(false).Where(c => c.Priority.Value > 0).OrderByDescending(c => c.Priority.Value).Take(1)
                    .Select(Camera))
                .ToList();
            if (lines.Count == 0) return;
            o.WriteLine("-- world");
            foreach (var line in lines) o.WriteLine("  " + line);
        }

        private static string Champion(BaseChampion c)
        {
            string state = c switch
            {
                ElfChampion elf => elf.CurrentState.ToString(),
                PinkChampion pink => pink.CurrentState.ToString(),
                _ => "",
            };
            return $"champion {c.name} (client {c.OwnerClientId}{(c.IsOwner ? ", local" : "")}) at {At(c)} HP {F(c.HealthPoint.Value)}/{F(c.MaxHealthPoint.Value)} "
                 + $"attack {F(c.PhysicalAttackPoint.Value)} speed {F(c.MoveSpeed.Value)} {state}";
        }

        private static string Monster(IMonster m)
        {
            var behaviour = (Component)m;
            // BaseMonster<TProfile>.HealthPoint: the generic base is the one that declares it.
            var health = behaviour.GetType().GetProperty("HealthPoint")?.GetValue(behaviour);
            var action = (m as IMonsterActionManager)?.CurrentAction?.Name;
            return $"monster {behaviour.name} at {At(behaviour)} HP {health}/{m.Profile.HealthPoint} {action}";
        }

        private static string Camera(CinemachineCamera c) =>
            $"camera {c.transform.parent?.name}/{c.name} (priority {c.Priority.Value}) follows {(c.Follow != null ? c.Follow.name : "nothing")}"
            + (c.GetComponent<CinemachineBasicMultiChannelPerlin>() is { } noise ? $", shake {F(noise.AmplitudeGain)}/{F(noise.FrequencyGain)}" : "");

        private static string At(Component c)
        {
            var p = c.transform.position;
            return $"({F(p.x)}, {F(p.y)}, {F(p.z)})";
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
