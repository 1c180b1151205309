// Stand-in for Unity's physics scene: each fixed step integrates the rigidbodies, then overlap-tests
// the enabled colliders of active objects and sends OnTriggerEnter/Stay/Exit to both sides.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class PhysicsWorld
    {
        private static readonly List<Collider> _colliders = new();
        private static readonly List<Rigidbody> _bodies = new();
        private static readonly List<Rigidbody2D> _bodies2D = new();
        // Touching pairs by instance ids (a destroyed collider equals null under Unity's ==, so not by value).
        private static Dictionary<(int, int), (Collider, Collider)> _touching = new();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Engine.PhysicsStep += Step;
            Engine.Resetting += () => { _colliders.Clear(); _bodies.Clear(); _bodies2D.Clear(); _touching.Clear(); };
        }

        internal static void Register(Collider c) => _colliders.Add(c);
        internal static void Register(Rigidbody rb) => _bodies.Add(rb);
        internal static void Register(Rigidbody2D rb) => _bodies2D.Add(rb);

        private static bool Live(Component c) => c.IsAlive && c.gameObject != null && c.gameObject.activeInHierarchy;

        internal static void Step(float dt)
        {
            _bodies.RemoveAll(b => !b.IsAlive);
            _bodies2D.RemoveAll(b => !b.IsAlive);
            _colliders.RemoveAll(c => !c.IsAlive);
            foreach (var rb in _bodies.ToList()) if (Live(rb)) rb.Step(dt);
            foreach (var rb in _bodies2D.ToList()) if (Live(rb)) rb.Step(dt);
            UpdateTriggers();
        }

        private static void UpdateTriggers()
        {
            var live = _colliders.Where(c => c.enabled && Live(c)).Select(c => (c, shape: c.Shape(), rb: c.attachedRigidbody)).ToList();
            var now = new Dictionary<(int, int), (Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    var (a, sa, ra) = live[i];
                    var (b, sb, rbB) = live[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (a.gameObject == b.gameObject || (ra != null && ra == rbB)) continue;
                    if (sa.Overlaps(sb)) now[Key(a, b)] = (a, b);
                }
            }
            var before = _touching;
            _touching = now;
            foreach (var (key, (a, b)) in now)
            {
                string message = before.ContainsKey(key) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(a, b, message);
                Send(b, a, message);
            }
            // A pair that no longer overlaps, or whose collider went away (disabled, inactive, destroyed), exits.
            foreach (var (key, (a, b)) in before)
            {
                if (now.ContainsKey(key)) continue;
                Send(a, b, "OnTriggerExit");
                Send(b, a, "OnTriggerExit");
            }
        }

        private static (int, int) Key(Collider a, Collider b) => (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));

        // To the collider's own object and, as Unity does, to the object of its attached rigidbody.
        private static void Send(Collider self, Collider other, string message)
        {
            var go = self.gameObject;
            if (go == null || !go.IsAlive) return;
            SendTo(go, other, message);
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go) SendTo(rb.gameObject, other, message);
        }

        // Trigger messages reach disabled MonoBehaviours too (as in Unity), but not inactive objects.
        private static void SendTo(GameObject go, Collider other, string message)
        {
            if (!go.activeInHierarchy) return;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.IsAlive || !mb._awoken) continue;
                var m = Engine.FindMethod(mb.GetType(), message);
                if (m == null) continue;
                var ps = m.GetParameters();
                if (ps.Length == 0) Engine.InvokeLogged(mb, m, null);
                else if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(Collider))) Engine.InvokeLogged(mb, m, new object[] { other });
                if (!go.activeInHierarchy) return;
            }
        }
    }
}
