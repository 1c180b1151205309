// Stand-in for Unity's Awaitable and AwaitableCompletionSource: awaitable in async code (with its
// own async method builder) and yieldable in coroutines; completions come from the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable : IEnumerator
    {
        private Action _continuations;
        private Exception _exception;
        private CancellationTokenRegistration _registration;
        private bool _completed;

        /// <summary>
        /// Each call here returns a fresh object that is never reused. Unity pools Awaitable
        /// instances, so one must not be awaited more than once.
        /// </summary>
        public bool IsCompleted => _completed;

        internal void Complete(Exception exception = null)
        {
            if (_completed) return;
            _completed = true;
            _exception = exception;
            _registration.Dispose();
            var c = _continuations;
            _continuations = null;
            c?.Invoke();
        }

        internal void OnCompleted(Action continuation)
        {
            if (_completed) continuation();
            else _continuations += continuation;
        }

        internal void ThrowIfFaulted()
        {
            if (_exception != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_exception).Throw();
        }

        public void Cancel() => Complete(new OperationCanceledException());

        internal void Bind(CancellationToken token)
        {
            if (token.CanBeCanceled) _registration = token.Register(() => Frames.Post(() => Complete(new OperationCanceledException(token))));
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !_completed;
        void IEnumerator.Reset() { }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable _a;
            public Awaiter(Awaitable a) { _a = a; }
            public bool IsCompleted => _a._completed;
            public void GetResult() => _a.ThrowIfFaulted();
            public void OnCompleted(Action continuation) => _a.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _a.OnCompleted(continuation);
        }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.Bind(cancellationToken);
            int frame = Time.frameCount;
            Frames.WaitFor(a, () => Time.frameCount > frame);
            return a;
        }

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.Bind(cancellationToken);
            float until = Time.time + seconds;
            Frames.WaitFor(a, () => Time.time >= until - 1e-5f);
            return a;
        }

        /// <summary>
        /// Both of these complete on the next frame's check, like NextFrameAsync. Unity completes
        /// EndOfFrameAsync at the end of the current frame and FixedUpdateAsync at the next
        /// fixed-update step.
        /// </summary>
        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default) => NextFrameAsync(cancellationToken);
        public static Awaitable FixedUpdateAsync(CancellationToken cancellationToken = default) => NextFrameAsync(cancellationToken);

        public static Awaitable FromAsyncOperation(AsyncOperation op, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            a.Bind(cancellationToken);
            Frames.WaitFor(a, () => op.isDone);
            return a;
        }

        public static Awaitable MainThreadAsync()
        {
            var a = new Awaitable();
            if (MainThreadContext.IsMainThread) a.Complete();
            else Frames.Post(() => a.Complete());
            return a;
        }

        /// <summary>
        /// This stub never leaves the main thread: it behaves exactly as MainThreadAsync. Unity
        /// continues the awaiting code on a background thread-pool thread.
        /// </summary>
        public static Awaitable BackgroundThreadAsync() => MainThreadAsync();

        public static implicit operator Task(Awaitable a)
        {
            var tcs = new TaskCompletionSource<bool>();
            a.OnCompleted(() =>
            {
                if (a._exception is OperationCanceledException) tcs.TrySetCanceled();
                else if (a._exception != null) tcs.TrySetException(a._exception);
                else tcs.TrySetResult(true);
            });
            return tcs.Task;
        }
    }

    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T> : Awaitable
    {
        internal T Result;

        internal void SetResult(T value)
        {
            Result = value;
            Complete();
        }

        public new Awaiter GetAwaiter() => new Awaiter(this);

        public new readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable<T> _a;
            public Awaiter(Awaitable<T> a) { _a = a; }
            public bool IsCompleted => _a.IsCompleted;
            public T GetResult() { _a.ThrowIfFaulted(); return _a.Result; }
            public void OnCompleted(Action continuation) => _a.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _a.OnCompleted(continuation);
        }
    }

    public class AwaitableCompletionSource
    {
        public Awaitable Awaitable { get; private set; } = new Awaitable();
        public void SetResult() { if (!TrySetResult()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetCanceled() { if (!TrySetCanceled()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetException(Exception exception) { if (!TrySetException(exception)) throw new InvalidOperationException("Awaitable already completed"); }
        public bool TrySetResult() { if (Awaitable.IsCompleted) return false; Awaitable.Complete(); return true; }
        public bool TrySetCanceled() { if (Awaitable.IsCompleted) return false; Awaitable.Complete(new OperationCanceledException()); return true; }
        public bool TrySetException(Exception exception) { if (Awaitable.IsCompleted) return false; Awaitable.Complete(exception); return true; }
        public void Reset() => Awaitable = new Awaitable();
    }

    public class AwaitableCompletionSource<T>
    {
        public Awaitable<T> Awaitable { get; private set; } = new Awaitable<T>();
        public void SetResult(T value) { if (!TrySetResult(value)) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetCanceled() { if (!TrySetCanceled()) throw new InvalidOperationException("Awaitable already completed"); }
        public void SetException(Exception exception) { if (!TrySetException(exception)) throw new InvalidOperationException("Awaitable already completed"); }
        public bool TrySetResult(T value) { if (Awaitable.IsCompleted) return false; Awaitable.SetResult(value); return true; }
        public bool TrySetCanceled() { if (Awaitable.IsCompleted) return false; Awaitable.Complete(new OperationCanceledException()); return true; }
        public bool TrySetException(Exception exception) { if (Awaitable.IsCompleted) return false; Awaitable.Complete(exception); return true; }
        public void Reset() => Awaitable = new Awaitable<T>();
    }

    public struct AwaitableAsyncMethodBuilder
    {
        private Awaitable _task;

        public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { _task = new Awaitable() };
        public Awaitable Task => _task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => _task.Complete();
        public void SetException(Exception exception) => _task.Complete(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine sm = stateMachine;
            awaiter.OnCompleted(Frames.OnMainThread(sm.MoveNext));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine sm = stateMachine;
            awaiter.UnsafeOnCompleted(Frames.OnMainThread(sm.MoveNext));
        }
    }

    public struct AwaitableAsyncMethodBuilder<T>
    {
        private Awaitable<T> _task;

        public static AwaitableAsyncMethodBuilder<T> Create() => new AwaitableAsyncMethodBuilder<T> { _task = new Awaitable<T>() };
        public Awaitable<T> Task => _task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T result) => _task.SetResult(result);
        public void SetException(Exception exception) => _task.Complete(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine sm = stateMachine;
            awaiter.OnCompleted(Frames.OnMainThread(sm.MoveNext));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine sm = stateMachine;
            awaiter.UnsafeOnCompleted(Frames.OnMainThread(sm.MoveNext));
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Frame-driven completions for Awaitables, checked in the Update phase of each frame.</summary>
    public static class Frames
    {
        private static readonly List<(Awaitable, Func<bool>)> _waits = new();

        static Frames()
        {
            Engine.PreLateUpdate += Tick;
            Engine.Resetting += () => _waits.Clear();
        }

        internal static void WaitFor(Awaitable a, Func<bool> done) => _waits.Add((a, done));

        /// <summary>Queues an action for the main thread's next pass of the frame loop.</summary>
        public static void Post(Action action) => MainThreadContext.Enqueue(action);

        /// <summary>Wraps a continuation so that, called off the main thread, it runs back on it.</summary>
        internal static Action OnMainThread(Action action) => () =>
        {
            if (MainThreadContext.IsMainThread) action();
            else Post(action);
        };

        private static void Tick()
        {
            foreach (var (a, done) in _waits.ToArray())
            {
                if (a.IsCompleted) { _waits.Remove((a, done)); continue; }
                bool finished;
                try { finished = done(); } catch (Exception e) { a.Complete(e); _waits.Remove((a, done)); continue; }
                if (!finished) continue;
                _waits.Remove((a, done));
                a.Complete();
            }
        }
    }
}
