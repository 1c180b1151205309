/*
 * Covers entity plumbing under the Scene base. A hand-built attack sent through a champion reaches
 * only the zombie inside its circle and target filter, after its modifiers and its delay. Skill
 * and transform events keep subscribers alive through a full garbage collection even when only the
 * event refers to them. An entity selector redraws its circle after a disable, and the action
 * manager's lookup, duplicate and removal rules are checked. Subscriptions are made in non-inlined
 * helpers so that no local of the test keeps the delegates reachable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
        /// <summary>
        /// Doubles the damage of the AttackData it is handed by reference, so a doubled hit shows
        /// that the champion's modifier list ran.
        /// </summary>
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
                // Set writes the spawner's private serialized fields, which would otherwise come
                // from the inspector.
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
                // Centred on the near zombie at x 2 with damage 10; the far zombie at x 6 is 4
                // units away, beyond the 1.5 extent.
                var attack = new AttackData(champion.NetworkObjectId, network.ServerTime.Time, AttackDataResolver.CircleRangeAttack,
                    new Vector3(2, 0, 0), 0f, 10f, new Vector2(1.5f, 1.5f), AttackDataType.Single, targets, 0.1f, 0.1f);
                champion.Attack(attack);
                // The caller's attack still reads 10 after Attack, so the doubling applies to what
                // is sent on and not to this value.
                Assert.Equal(10f, attack.Damage);
                Engine.Run(0.05f);
                Assert.Equal(50, near.HealthPoint); // not before the delay
                // The extra 0.5 s lets the delayed hit land before the next call or check.
                Engine.Run(0.5f);
            }

            Attack(AttackTargets.Player);
            Assert.Equal(50, near.HealthPoint);
            Attack(AttackTargets.Enemy);
            // 50 - 2 × 10 = 30: the Player-only attack hit nothing, and the Enemy attack counted
            // once.
            Assert.Equal(30, near.HealthPoint); // doubled, once
            Assert.Equal(50, far.HealthPoint);
            Assert.Empty(Exceptions);
        }

        /// <summary>
        /// Exposes the base class's invoke methods, so the test can fire each skill event directly.
        /// </summary>
        private sealed class SkillSynchronizer : BaseNetworkAttackSynchronizer
        {
            public override void UseSkill1() => InvokeSkill1UseListeners();
            public override void UseSkill2() => InvokeSkill2UseListeners();
            public override void UseUltimateSkill() => InvokeUltimateSkillUse();
        }

        /// <summary>Lambdas that nothing but the event references (not inlined: no local of the test holds them).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CountSkills(BaseNetworkAttackSynchronizer synchronizer, int[] calls)
        {
            // Each lambda captures calls, so once this returns only the event's delegate refers to
            // it.
            synchronizer.OnSkill1Use += () => calls[0]++;
            synchronizer.OnSkill2Use += () => calls[1]++;
            synchronizer.OnUltimateSkillUse += () => calls[2]++;
        }

        /// <summary>
        /// List.Add is subscribed as a method group; once this returns, its delegate too is held
        /// only by the event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CountChanges(NetworkTransformSynchronizer synchronizer, List<Vector2> changes) =>
            synchronizer.OnTransformPositionChanged += changes.Add;

        [Fact]
        public void SkillEvents_StillReachLambdaSubscribers_AfterAGarbageCollection()
        {
            var synchronizer = Build("Attacker", go => go.AddComponent<SkillSynchronizer>()).GetComponent<SkillSynchronizer>();
            var calls = new int[3];
            CountSkills(synchronizer, calls);
            // Collect, then wait for finalizers, so any subscriber the collector could reclaim is
            // gone before the events fire.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            synchronizer.UseSkill1();
            synchronizer.UseSkill2();
            synchronizer.UseUltimateSkill();
            // Each counter reads 1: every event fired once and still reached its lambda.
            Assert.Equal(new[] { 1, 1, 1 }, calls);
        }

        [Fact]
        public void TransformChanges_StillReachAMethodGroupSubscriber_AfterAGarbageCollection()
        {
            StartHost();
            var synchronizer = Spawn(Build("Mover", go =>
            {
                go.AddComponent<NetworkObject>();
                go.AddComponent<NetworkTransformSynchronizer>();
            })).GetComponent<NetworkTransformSynchronizer>();
            var changes = new List<Vector2>();
            CountChanges(synchronizer, changes);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            synchronizer.Rigidbody2D.linearVelocity = new Vector2(1, 0); // pushed: the owner puts its input back
            Engine.Run(0.1f);
            // A single zero vector is reported: the velocity push is replaced by the owner's
            // input, and no key is pressed.
            Assert.Equal(new[] { Vector2.zero }, changes);
        }

        [Fact]
        public void Selector_DrawsItsCircleAgain_WhenEnabledAfterADisable()
        {
            StartHost();
            var zombie = Actors.SpawnZombie(Vector3.zero);
            Engine.Step();
            var selector = zombie.GetComponent<EntitySelector>();
            var line = zombie.GetComponent<LineRenderer>();
            selector.Disable();
            Assert.Equal(0, line.positionCount);
            selector.Enable();
            Assert.Equal(129, line.positionCount); // 128 segments, closed
            // The first point lies 0.4 along x from the zombie at the origin, raised 0.01 in y.
            Assert.Equal(new Vector3(0.4f, 0.01f, 0f), line.GetPosition(0));
            Assert.DoesNotContain(Logs, l => l.Contains("out of bounds"));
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
            // Lookup is case sensitive, so "idle" finds nothing.
            Assert.Null(actions.GetAction("idle"));
            actions.AddAction(idle);
            // Adding an action that is already present leaves the count unchanged.
            Assert.Equal(count, actions.Actions.Count);

            actions.RemoveIf(action => action.Name.StartsWith("ATTACK"));
            actions.RemoveAction(idle);
            // Minus 3 means the predicate removed two ATTACK actions and RemoveAction removed the
            // idle one.
            Assert.Equal(count - 3, actions.Actions.Count);
            Assert.Null(zombie.GetAction("ATTACK2"));
            Assert.Null(zombie.GetAction("IDLE"));
            // Get reads the private field, which shows that Actions exposes that very list rather
            // than a copy.
            Assert.Same(Get<List<IEntityAction>>(zombie, "_actions"), actions.Actions); // the serialized list
        }
    }
}
