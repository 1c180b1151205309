// The world part of "show": the game objects that matter, read from the project's public state:
// champions and monsters with position, health and what they are doing (champions also with their
// other stats and item slots, and their summon pool's count; summons with their owner), items
// lying in the world, portals and chests, world-space UI lying in the world (the item tooltip), the
// network sample's players (the handler set with its animator state, PlayerMovement), and the camera
// that is live.
using System.Globalization;
using System.IO;
using System.Linq;
using Obriren.Entity;
using Obriren.Entity.Champions;
using Obriren.Entity.Interactables;
using Obriren.Entity.Items;
using Obriren.Entity.Monster;
using Obriren.Entity.Player;
using Obriren.Entity.Summon;
using Obriren.Entity.Summon.Implementations;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;

namespace Obriren.Host
{
    internal static class WorldShow
    {
        public static void Show(TextWriter o)
        {
            var lines = Engine.FindObjects<BaseChampion>(false).SelectMany(c => new[] { Champion(c), Stats(c), Bearing(c) })
                .Concat(Engine.FindObjects<BehavioralNetworkEntityBehaviour>(false).OfType<IMonster>().Select(Monster))
                .Concat(Engine.FindObjects<BaseSummon>(false).Select(Summon))
                .Concat(Engine.FindObjects<NetworkItemEntity>(false).Select(i => $"item {i.Item?.Name.Render() ?? "(none)"} (id {i.Item?.Id}) at {At(i)}"
                    + $" instance {i.GetComponent<NetworkItemInstanceId>()?.PreservedInstanceId.Value}"))
                .Concat(Engine.FindObjects<Portal>(false).Select(p => $"portal at {At(p)}{(p.CanInteract ? "" : " [locked]")}"))
                .Concat(Engine.FindObjects<ItemChest>(false).Select(c => $"chest at {At(c)}"))
                .Concat(Engine.FindObjects<BossChest>(false).Select(c => $"boss chest at {At(c)}"))
                .Concat(Engine.FindObjects<PlayerCombatRuntime>(false).Select(p => $"player {p.name} at {At(p)} state {State(p.GetComponent<Animator>())}"))
                .Concat(Engine.FindObjects<Obriren.Tests.Utility.Messages.Scenes.PlayerMovement>(false).Select(p => $"player {p.name} at {At(p)}"))
                .Concat(Engine.FindObjects<Canvas>(false).Where(c => c.renderMode == RenderMode.WorldSpace && c.transform.parent == null).Select(WorldUi))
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
                 + $"attack {F(c.PhysicalAttackPoint.Value)} speed {F(c.MoveSpeed.Value)} {state}"
                 + (c.GetComponent<SummonPool>() is { } pool ? $", summons {pool.SummonCount}" : "");
        }

        private static string Summon(BaseSummon s) =>
            $"summon {s.name} of {(s.Owner != null ? s.Owner.name : "nobody")} at {At(s)} HP {s.HealthPoint}/{s.Profile.HealthPoint} {s.CurrentAction?.Name}";

        private static string Stats(BaseChampion c)
        {
            var items = c.GetComponent<PlayerItemCollectionExtended>();
            string slots = items == null ? "none" : string.Join(" / ", Enumerable.Range(0, 4)
                .Select(i => items.GetItem(i) is { } item ? $"{item.Name.Render()} ({item.Id})" : "-"));
            return $"  magic {F(c.MagicAttackPoint.Value)} crit {F(c.CriticalRate.Value)} ultimate x{F(c.UltimateDamageMultiplier.Value)} "
                 + $"madness {F(c.MadnessPoint.Value)}; slots {slots}";
        }

        /// <summary>Facing, combat targets, shield, the head-up canvas (texts with their colour, a gauge while shown) and what was put on it.</summary>
        private static string Bearing(BaseChampion c)
        {
            static string Colour(Color k) => k == Color.red ? "red" : k == Color.white ? "white" : k.ToString();
            var canvas = c.GetComponentInChildren<Canvas>();
            var headUp = canvas == null ? "" : string.Join(", ", canvas.GetComponentsInChildren<TMP_Text>().Select(t => $"{t.name} '{t.text}' {Colour(t.color)}")
                .Concat(canvas.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.type == UnityEngine.UI.Image.Type.Filled).Select(i => $"{i.name} {F(i.fillAmount)}")));
            var added = c.GetComponentsInChildren<Transform>().Where(t => t.name.EndsWith("(Clone)") && t != c.transform).Select(t => t.name).ToList();
            return $"  facing {(c.SpriteRenderer != null && c.SpriteRenderer.flipX ? "left" : "right")}, attacks {c.AttackTargets}, hit by {c.HitTargets}, "
                 + $"shield {F(c.ShieldPoint.Value)}; head-up {headUp}{(added.Count > 0 ? "; carries " + string.Join(", ", added) : "")}";
        }

        /// <summary>A world-space canvas lying in the world: its texts while any is shown.</summary>
        private static string WorldUi(Canvas c)
        {
            var texts = c.GetComponentsInChildren<TMP_Text>().Select(t => $"{t.name} '{t.text?.Replace("\n", "\\n")}'").ToList();
            return $"world ui {c.name} at {At(c)}: {(texts.Count > 0 ? string.Join(", ", texts) : "hidden")}";
        }

        private static string Monster(IMonster m)
        {
            var behaviour = (Component)m;
            // BaseMonster<TProfile>.HealthPoint: the generic base is the one that declares it.
            var health = behaviour.GetType().GetProperty("HealthPoint")?.GetValue(behaviour);
            var action = (m as IMonsterActionManager)?.CurrentAction?.Name;
            // A boss's attack (raised by its phase), phase and stagger / groggy gauges, where it has them.
            var boss = m is IBossMonster ? $" attack {F((float)behaviour.GetType().GetProperty("AttackPoint").GetValue(behaviour))}" + string.Concat(
                new[] { "Phase", "StaggerPoint", "GroggyPoint" }.Select(p => behaviour.GetType().GetProperty(p)?.GetValue(behaviour) is { } v
                    ? $" {p.Replace("Point", "").ToLowerInvariant()} {F(System.Convert.ToSingle(v))}" : "")) : "";
            return $"monster {behaviour.name} at {At(behaviour)} HP {health}/{m.Profile.HealthPoint}{boss} {action}";
        }

        /// <summary>The name of the animator's current state: the controller's clip it is playing.</summary>
        private static string State(Animator a)
        {
            var info = a != null ? a.GetCurrentAnimatorStateInfo(0) : default;
            return a?.runtimeAnimatorController?.animationClips.FirstOrDefault(c => info.IsName(c.name))?.name ?? "-";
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
