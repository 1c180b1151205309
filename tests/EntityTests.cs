using System.Collections.Generic;
using Obriren.Entity;
using Obriren.Entity.Actions;
using Obriren.Samples.Network;
using Obriren.Test;
using Obriren.Tests.Support;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Obriren.Tests
{
    public class EntityTests : Scene
    {
        private sealed class DoubleDamage : IAttackDataModifier
        {
            public void Modify(ref AttackData attackData) => attackData.Damage *= 2;
        }

        [Fact]
        public void Attack_ReachesEntitiesInItsHitArea_FilteredByTargets_AfterTheModifiers()
        {
            // The network sample's NetworkManager: PlayerSpawner spawns the player and holds the visualizer set.
            var network = Build("NetworkManager", go =>
            {
                go.AddComponent<UnityTransport>();
                go.AddComponent<NetworkManager>();
                var spawner = go.AddComponent<PlayerSpawner>();
                Set(spawner, "_playerPrefab", Resources.Load<GameObject>("Prefab/Test/TestChampion"));
                Set(spawner, "_attackRangeVisualizerSet", Resources.Load<AttackRangeVisualizerSet>("Entity/AttackRangeVisualizerSet"));
            }).GetComponent<NetworkManager>();
            Engine.Step();
            network.StartHost();
            var champion = network.LocalClient.PlayerObject.GetComponent<TestChampion>();
            var near = Actors.SpawnZombie(new Vector3(2, 0, 0));
            var far = Actors.SpawnZombie(new Vector3(6, 0, 0));
            Engine.Step();
            champion.AttackDataModifierManager.AddModifier(new DoubleDamage());

            void Attack(AttackTargets targets)
            {
                var attack = new AttackData(champion.NetworkObjectId, network.ServerTime.Time, AttackDataResolver.CircleRangeAttack,
                    new Vector3(2, 0, 0), 0f, 10f, new Vector2(1.5f, 1.5f), AttackDataType.Single, targets, 0.1f, 0.1f);
                champion.Attack(attack);
                Assert.Equal(10f, attack.Damage);
                Engine.Run(0.05f);
                Assert.Equal(50, near.HealthPoint); // not before the delay
                Engine.Run(0.5f);
            }

            Attack(AttackTargets.Player);
            Assert.Equal(50, near.HealthPoint);
            Attack(AttackTargets.Enemy);
            Assert.Equal(30, near.HealthPoint); // doubled, once
            Assert.Equal(50, far.HealthPoint);
            Assert.Empty(Exceptions);
        }

        [Fact]
        public void ActionManager_FindsActionsByName_KeepsOneEntryEach_AndRemovesByPredicate()
        {
            StartHost();
            var zombie = Actors.SpawnZombie(Vector3.zero);
            var actions = zombie.EntityActionManager;
            int count = actions.Actions.Count;

            var idle = actions.GetAction("IDLE");
            Assert.Same(idle, zombie.GetAction("IDLE"));
            Assert.Null(actions.GetAction("idle"));
            actions.AddAction(idle);
            Assert.Equal(count, actions.Actions.Count);

            actions.RemoveIf(action => action.Name.StartsWith("ATTACK"));
            actions.RemoveAction(idle);
            Assert.Equal(count - 3, actions.Actions.Count);
            Assert.Null(zombie.GetAction("ATTACK2"));
            Assert.Null(zombie.GetAction("IDLE"));
            Assert.Same(Get<List<IEntityAction>>(zombie, "_actions"), actions.Actions); // the serialized list
        }
    }
}
