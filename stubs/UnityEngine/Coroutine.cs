// Stand-in for Unity's coroutines and yield instructions: StartCoroutine runs to the first yield at
// once, then resumes in the frame loop (null: next frame; WaitForSeconds; WaitUntil / WaitWhile;
// WaitForFixedUpdate; WaitForEndOfFrame; a nested IEnumerator or Coroutine; a Task or Awaitable).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until - 1e-6f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress here is only ever 0 or 1, while Unity's progress rises as the operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            // Handlers added after Complete are never called here, unlike Unity, which calls a
            // handler at once when it is added to an operation that has already completed.
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new();
        internal object Waiting;
        internal float WaitUntilTime;
        internal int WaitFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner;
            Root = root;
            Stack.Push(root);
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> _running = new();

        internal static void Clear() => _running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.IsAlive || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            _running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co == null) return;
            co.Done = true;
            _running.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _running.Where(c => c.Owner == owner && c.Root == routine).ToList()) Stop(owner, co);
        }

        internal static void StopByName(MonoBehaviour owner, string name)
        {
            // Every coroutine whose root iterator's type name contains the name in angle brackets
            // is stopped, so ones started from an IEnumerator stop too, unlike Unity, where
            // stopping by name affects only coroutines started by that name.
            foreach (var co in _running.Where(c => c.Owner == owner && c.Root.GetType().Name.Contains("<" + name + ">")).ToList()) Stop(owner, co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.Where(c => c.Owner == owner).ToList()) Stop(owner, co);
        }

        internal static void Resume(WaitPhase phase)
        {
            foreach (var co in _running.ToList())
            {
                if (co.Done || !Ready(co, phase)) continue;
                Advance(co);
            }
        }

        private static bool Ready(Coroutine co, WaitPhase phase)
        {
            switch (co.Waiting)
            {
                case WaitForFixedUpdate:
                    return phase == WaitPhase.FixedUpdate;
                case WaitForEndOfFrame:
                    return phase == WaitPhase.EndOfFrame;
            }
            if (phase != WaitPhase.Update) return false;
            switch (co.Waiting)
            {
                case null:
                    return Time.frameCount > co.WaitFrame;
                case WaitForSeconds:
                    return Time.time >= co.WaitUntilTime - 1e-5f;
                case Coroutine other:
                    return other.Done;
                case Task task:
                    return task.IsCompleted;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return Time.frameCount > co.WaitFrame;
            }
        }

        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.Done) return;
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction))
                {
                    co.Stack.Push(nested);
                    continue;
                }
                if (yielded is CustomYieldInstruction custom)
                {
                    if (!custom.keepWaiting) continue;
                    co.Stack.Push(custom);
                    co.Waiting = null;
                    co.WaitFrame = Time.frameCount;
                    return;
                }
                co.Waiting = yielded;
                co.WaitFrame = Time.frameCount;
                if (yielded is WaitForSeconds w) co.WaitUntilTime = Time.time + w.Seconds;
                return;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            _running.Remove(co);
        }
    }
}
