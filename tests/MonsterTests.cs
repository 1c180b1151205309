/*
 * Checks monster behaviour in a Scene fixture: the selector builder nodes, action priority under
 * SafeUpdateAction and InterruptUpdateAction, the move and chase coroutines, a Bomber's projectile
 * and the coroutine registry used by attack sequences. Most tests start a host, spawn a
 * BasicZombie through Zombie and step one frame, then drive time with Engine.Run or RunUntil.
 * Tests that run their own coroutines first stop the zombie's, so its IDLE does not move the
 * rigidbody under them. Several tests also assert that the fixture's Exceptions is empty after
 * running frames.
 */
using System.Collections;
using System.Linq;
using Obriren.Entity.Monster;
using Obriren.Entity.Monster.Implementations;
using Obriren.Tests.Support;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Obriren.Entity.Monster.MonsterActionSelectorBuilder;

namespace Obriren.Tests
{
    public class MonsterTests : Scene
    {
        /// <summary>
        /// Starts a host, spawns a zombie at the origin and steps once so that its spawn-time
        /// action is already running.
        /// </summary>
        private static BasicZombie Zombie()
        {
            StartHost();
            var zombie = Actors.SpawnZombie(Vector3.zero);
            Engine.Step();
            return zombie;
        }

        [Fact]
        public void SelectorNodes_ChooseTheNextAction_ByRotationIndexAndCondition()
        {
            var zombie = Zombie();
            // A rotation over two attacks, starting at index 1.
            var rotation = WithRotationSelector<BasicZombie>()
                .AddAction(WithAction("ATTACK1"))
                .AddAction(WithAction("ATTACK2"))
                .SetStart(1)
                .Build();
            // Picks an index by health: above 20 gives CHASE (index 0), and otherwise the rotation
            // (index 1).
            var byHealth = WithMultipleSelector<BasicZombie>()
                .AddAction(WithAction("CHASE"))
                .AddAction(rotation)
                .SetSelector(z => z.HealthPoint > 20 ? 0 : 1)
                .Build();
            // The outer node checks IsHitLocked first, so a hit-locked zombie gets HIT whatever
            // its health.
            var selector = WithCondition<BasicZombie>()
                .WithTrue(WithAction("HIT"))
                .WithFalse(byHealth)
                .Build(z => z.IsHitLocked);

            string Next() => selector.GetAction(zombie).Name;
            // The spawned zombie's health is above 20, so index 0 is chosen.
            Assert.Equal("CHASE", Next());
            zombie.HealthPoint = 10;
            // At health 10 the rotation answers ATTACK2 first because of SetStart(1), then wraps
            // to ATTACK1 and back to ATTACK2.
            Assert.Equal(new[] { "ATTACK2", "ATTACK1", "ATTACK2" }, new[] { Next(), Next(), Next() });
            zombie.LockHitLock();
            Assert.Equal("HIT", Next());
            // A bare action node for a name the zombie has no action for yields null instead of
            // throwing.
            Assert.Null(WithAction("JUMP").GetAction(zombie));
        }

        [Fact]
        public void SafeUpdate_RefusesALowerPriorityWhileRunning_InterruptForcesIt()
        {
            var zombie = Zombie();
            Assert.Equal("IDLE", zombie.CurrentAction.Name); // started on spawn, waits for a champion

            // HIT is accepted over the running IDLE.
            Assert.True(zombie.SafeUpdateAction("HIT"));
            var hit = zombie.CurrentAction;
            // ATTACK1 is refused while HIT runs, and HIT stays current and unfinished.
            Assert.False(zombie.SafeUpdateAction("ATTACK1"));
            Assert.Same(hit, zombie.CurrentAction);
            Assert.False(hit.IsFinished);

            // The interrupt replaces HIT regardless of priority and marks the replaced action
            // finished.
            Assert.True(zombie.InterruptUpdateAction("ATTACK1"));
            Assert.Equal("ATTACK1", zombie.CurrentAction.Name);
            Assert.True(hit.IsFinished);
            Assert.True(zombie.SafeUpdateAction("ATTACK2")); // equal priority replaces

            // The return value is ignored. This call only sets up HIT so that it can run to its
            // end.
            zombie.SafeUpdateAction("HIT");
            Engine.Run(1f); // HIT ends and hands over to IDLE
            Assert.Equal("IDLE", zombie.CurrentAction.Name);
            Assert.Empty(Exceptions);
        }

        [Fact]
        public void MovePosition_Ends_WhenTheMonsterIsKnockedOffItsStraightPath()
        {
            var zombie = Zombie();
            zombie.StopAllCoroutines(); // its own IDLE stays out of the way
            bool ended = false;
            IEnumerator Move()
            {
                // Waits on the move coroutine itself, so ended becomes true only when the move
                // finishes.
                yield return zombie.MovePositionAsync(new Vector3(4, 0, 0));
                ended = true;
            }
            zombie.StartCoroutine(Move());
            Engine.Run(0.5f);
            // Saves the velocity, pushes the body along z for 0.1 s, then restores it. This leaves
            // the monster off the straight line to its target.
            var velocity = zombie.NetworkRigidbody.GetLinearVelocity();
            zombie.NetworkRigidbody.SetLinearVelocity(new Vector3(0, 0, 20)); // a knockback for 0.1 s
            Engine.Run(0.1f);
            zombie.NetworkRigidbody.SetLinearVelocity(velocity);

            // RunUntil returns true if ended turns true within 5 s. A move that kept steering
            // instead of ending would fail here.
            Assert.True(Engine.RunUntil(() => ended, 5f));
            // The move zeroes the velocity when it ends.
            Assert.Equal(Vector3.zero, zombie.NetworkRigidbody.GetLinearVelocity());
        }

        [Fact]
        public void ScaledChase_EndsStoppedAndUnreached_WhenItsTargetIsDestroyedDuringTheStep()
        {
            var zombie = Zombie();
            zombie.StopAllCoroutines(); // its own IDLE would chase as well
            var champion = Actors.SpawnTestChampion();
            // The Player tag is set because the chase looks for its target through it.
            champion.gameObject.tag = "Player";
            champion.transform.position = new Vector3(1, 0, 0);
            var result = new MonsterUtility.Reference<bool>();
            zombie.StartCoroutine(zombie.ChaseAsync(1.5f, 6f, 2f, 5f, result));
            // The target is destroyed before the chase's first step runs.
            Object.DestroyImmediate(champion.gameObject);
            Engine.Run(0.1f);
            // A false result means the target was not reached, and the zombie is left stopped
            // rather than still moving.
            Assert.False(result.Result);
            Assert.Equal(Vector3.zero, zombie.NetworkRigidbody.GetLinearVelocity());
        }

        [Fact]
        public void ABomb_FallsOntoItsTarget_FromAboveIt()
        {
            StartHost();
            var target = new Vector3(0, -49.85f, 0);
            // The bomber stands 3 units to the target's right.
            var bomber = Spawn(Object.Instantiate(Resources.Load<GameObject>("Prefab/Monster/Bomber"), target + new Vector3(3, 0, 0), Quaternion.identity))
                .GetComponent<Bomber>();
            // Get reads the bomber's private _projectile prefab, and the bomb is instantiated
            // right on the target.
            var bomb = Object.Instantiate(Get<BomberProjectile>(bomber, "_projectile"), target, Quaternion.identity);
            // Bound to its bomber before it is spawned.
            bomb.Bind(bomber);
            bomb.Spawn();
            var sprite = bomb.GetComponentInChildren<SpriteRenderer>().transform;
            Engine.Step();
            Assert.InRange(sprite.position.y, target.y + 5.5f, target.y + 6f); // speed 6 for 1 s
            Engine.Run(0.9f);
            // After 0.9 s more the sprite has fallen to within 1 unit above the target.
            Assert.InRange(sprite.position.y, target.y, target.y + 1f);
        }

        [Fact]
        public void CoroutineRegistry_StopsTheEventsOfTheSequenceItHolds()
        {
            var zombie = Zombie();
            // The registry is created for this zombie and holds the coroutines of sequences
            // started through it.
            var registry = new MonsterActionCoroutineRegistry<BasicZombie>(zombie);
            int fired = 0;
            // Each call builds a fresh sequence whose single event at 0.3 s increments fired.
            MonsterAttackActionSequence<BasicZombie> Sequence() =>
                new MonsterAttackActionSequence<BasicZombie>("attack01").AddEvent(0.3f, _ => fired++);

            Sequence().StartCoroutine(zombie, registry);
            // Stopped at 0.1 s, before the 0.3 s event is due.
            Engine.Run(0.1f);
            registry.StopAllCoroutines();
            Engine.Run(1f);
            Assert.Equal(0, fired);
            // Stopping also clears every slot the registry held.
            Assert.All(registry, Assert.Null);

            // The same registry runs a new sequence normally after StopAllCoroutines.
            Sequence().StartCoroutine(zombie, registry);
            Engine.Run(1f);
            Assert.Equal(1, fired);
            Assert.Empty(Exceptions);
        }
    }
}
