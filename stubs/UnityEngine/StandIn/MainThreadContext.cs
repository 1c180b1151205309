// Stand-in for Unity's UnitySynchronizationContext: continuations posted to the main thread run
// inside the frame loop, so awaited Tasks and async void methods come back to the main thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    public sealed class MainThreadContext : SynchronizationContext
    {
        private static MainThreadContext _instance;
        private static int _mainThreadId;
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        public static void Install()
        {
            if (_instance == null)
            {
                _instance = new MainThreadContext();
                _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            }
            if (Thread.CurrentThread.ManagedThreadId == _mainThreadId) SetSynchronizationContext(_instance);
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) d(state);
            else
            {
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Queues an action for the main thread's next pass of the frame loop.</summary>
        public static void Enqueue(Action action)
        {
            Install();
            _instance._queue.Enqueue((_ => action(), null));
        }

        /// <summary>Runs what has been posted so far (and what that posts, up to a bound).</summary>
        public static void RunPending()
        {
            if (_instance == null) return;
            int budget = 10000;
            while (budget-- > 0 && _instance._queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
