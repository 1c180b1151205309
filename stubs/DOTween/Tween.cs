// Stand-in for DOTween's tween engine: tweens and sequences advanced by the frame loop (after Update
// and the coroutines) with delays, loops, eases, relative ends, callbacks, kill / complete, and
// WaitForCompletion for coroutines. A tween whose target or link was destroyed is killed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>
    /// Only these eases exist here. DOTween's Ease also has other families, such as Expo, Circ,
    /// Elastic, Back and Bounce.
    /// </summary>
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic }
    public enum LoopType { Restart, Yoyo, Incremental }

    public abstract class Tween
    {
        public object target;
        public float timeScale = 1f;

        internal float Delay;
        internal float Duration;
        internal int Loops = 1;
        internal LoopType LoopKind;
        internal Ease EaseType = Ease.OutQuad;
        internal bool IsRelative;
        internal bool AutoKill = true;
        internal bool IgnoreTimeScale;
        internal GameObject Link;
        internal bool Active = true;
        internal bool Playing = true;
        internal bool Started;
        internal bool Completed;
        internal bool Sequenced;
        internal float Elapsed;
        internal TweenCallback OnStartCallback, OnUpdateCallback, OnCompleteCallback, OnKillCallback;

        protected Tween() => TweenManager.Add(this);

        /// <summary>Delay plus all loops (infinite loops count once inside a sequence).</summary>
        internal float FullDuration => Delay + Duration * (Loops < 0 ? 1 : Loops);

        /// <summary>Captures start values when the tween first plays.</summary>
        internal abstract void Startup();
        /// <summary>Sets the tweened value at a position inside one loop.</summary>
        internal abstract void Apply(float position, int loop);
        internal virtual void Rewind() { if (Started) Apply(0f, 0); }
        internal virtual bool TargetGone() => (target is UnityEngine.Object o && o == null) || (!(Link is null) && Link == null);

        /// <summary>Moves to time t since this tween's start (its delay included).</summary>
        internal void Goto(float t)
        {
            if (!Active) return;
            float p = t - Delay;
            if (p < 0f && !Started) return;
            if (p < 0f) p = 0f;
            if (!Started)
            {
                Started = true;
                Startup();
                Call(OnStartCallback);
            }
            float span = Loops < 0 ? float.PositiveInfinity : Duration * Loops;
            bool done = p >= span - 1e-5f;
            int loop;
            float pos;
            if (done) { loop = Math.Max(0, Loops - 1); pos = Duration; }
            else if (Duration <= 0f) { loop = 0; pos = 0f; }
            else { loop = (int)(p / Duration); pos = p - loop * Duration; }
            if (LoopKind == LoopType.Yoyo && loop % 2 == 1) pos = Duration - pos;
            Apply(pos, loop);
            Call(OnUpdateCallback);
            if (done && !Completed)
            {
                Completed = true;
                Call(OnCompleteCallback);
            }
        }

        internal void DoKill()
        {
            if (!Active) return;
            Active = false;
            Playing = false;
            TweenManager.Remove(this);
            Call(OnKillCallback);
        }

        /// <summary>
        /// Every callback runs inside a try block, and any exception is only logged. DOTween
        /// catches callback exceptions this way only while safe mode is on.
        /// </summary>
        internal static void Call(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class Tweener : Tween { }

    /// <summary>A tween of one value through a getter and a setter.</summary>
    internal sealed class TweenerCore<T> : Tweener
    {
        private readonly DOGetter<T> _getter;
        private readonly DOSetter<T> _setter;
        private readonly T _endValue;
        private readonly Func<T, T, float, T> _lerp;
        private readonly Func<T, T, T> _add;
        private T _start, _end;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add)
        {
            _getter = getter;
            _setter = setter;
            _endValue = endValue;
            _lerp = lerp;
            _add = add;
            Duration = duration;
        }

        internal override void Startup()
        {
            _start = _getter();
            _end = IsRelative ? _add(_start, _endValue) : _endValue;
        }

        internal override void Apply(float position, int loop)
        {
            float e = Easing.Evaluate(EaseType, Duration <= 0f ? 1f : position / Duration);
            if (LoopKind == LoopType.Incremental) e += loop;
            _setter(_lerp(_start, _end, e));
        }
    }

    public sealed class Sequence : Tween
    {
        private readonly List<(float time, Tween tween)> _items = new();
        private readonly List<(float time, TweenCallback callback)> _callbacks = new();
        private float _lastInsert;
        private float _lastPos = -1f;
        private int _lastLoop;

        internal Sequence() { EaseType = Ease.Linear; }

        public Sequence Append(Tween t) => Insert(Duration, t);
        public Sequence Join(Tween t) => Insert(_lastInsert, t);

        /// <summary>
        /// Nothing stops this or the other append, join and interval calls from changing a sequence
        /// that has already started playing. DOTween locks a sequence once it starts and logs an
        /// error instead.
        /// </summary>
        public Sequence Insert(float atPosition, Tween t)
        {
            if (t == null || !t.Active || t.Sequenced || t == this)
            {
                Debug.LogWarning("DOTween: a null, killed or already nested tween can't be added to a Sequence");
                return this;
            }
            TweenManager.Remove(t);
            t.Sequenced = true;
            _items.Add((atPosition, t));
            _items.Sort((a, b) => a.time.CompareTo(b.time));
            _lastInsert = atPosition;
            Duration = Math.Max(Duration, atPosition + t.FullDuration);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            _lastInsert = Duration;
            Duration += interval;
            return this;
        }

        public Sequence PrependInterval(float interval)
        {
            for (int i = 0; i < _items.Count; i++) _items[i] = (_items[i].time + interval, _items[i].tween);
            for (int i = 0; i < _callbacks.Count; i++) _callbacks[i] = (_callbacks[i].time + interval, _callbacks[i].callback);
            _lastInsert = 0f;
            Duration += interval;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback) => InsertCallback(Duration, callback);

        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            _callbacks.Add((atPosition, callback));
            Duration = Math.Max(Duration, atPosition);
            return this;
        }

        internal override void Startup() { }

        internal override void Apply(float position, int loop)
        {
            if (loop != _lastLoop)
            {
                // Finish the loop that ended, then start the children over (Restart / Yoyo).
                ApplyChildren(LoopKind == LoopType.Yoyo && _lastLoop % 2 == 1 ? 0f : Duration);
                foreach (var (_, t) in _items) t.Completed = false;
                _lastPos = -1f;
                _lastLoop = loop;
            }
            ApplyChildren(position);
        }

        private void ApplyChildren(float position)
        {
            float p = Duration <= 0f ? 0f : Easing.Evaluate(EaseType, position / Duration) * Duration;
            foreach (var (time, t) in _items.ToList())
            {
                if (p >= time || t.Started) t.Goto(p - time);
            }
            foreach (var (time, callback) in _callbacks.ToList())
            {
                if ((time > _lastPos && time <= p) || (time <= 0f && _lastPos < 0f)) Call(callback);
            }
            _lastPos = p;
        }

        internal override void Rewind()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                _items[i].tween.Rewind();
                _items[i].tween.Completed = false;
            }
            _lastPos = -1f;
            _lastLoop = 0;
        }

        internal override bool TargetGone() => base.TargetGone() || _items.Any(i => i.tween.TargetGone());
    }

    /// <summary>Yielded by WaitForCompletion: waits while the tween is alive and not complete.</summary>
    internal sealed class WaitForTween : CustomYieldInstruction
    {
        private readonly Tween _tween;
        internal WaitForTween(Tween tween) { _tween = tween; }
        public override bool keepWaiting => _tween != null && _tween.Active && !_tween.Completed;
    }

    public static class DOTween
    {
        public static Sequence Sequence() => new Sequence();

        /// <summary>Kills the tweens with that target; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            // Only the target is compared. DOTween's Kill also matches tweens by an id given with
            // SetId, and this stub has no such setter.
            var tweens = TweenManager.Roots.Where(t => Equals(t.target, targetOrId)).ToList();
            foreach (var t in tweens) t.Kill(complete);
            return tweens.Count;
        }

        public static int KillAll(bool complete = false)
        {
            var tweens = TweenManager.Roots.ToList();
            foreach (var t in tweens) t.Kill(complete);
            return tweens.Count;
        }
    }

    /// <summary>The active top-level tweens, advanced once a frame after Update and the coroutines.</summary>
    internal static class TweenManager
    {
        private static readonly List<Tween> _roots = new();
        private static bool _hooked;

        internal static IReadOnlyList<Tween> Roots => _roots;

        internal static void Add(Tween t)
        {
            if (!_hooked)
            {
                _hooked = true;
                Engine.PreLateUpdate += Update;
                Engine.Resetting += () => _roots.Clear();
            }
            _roots.Add(t);
        }

        internal static void Remove(Tween t) => _roots.Remove(t);

        private static void Update()
        {
            foreach (var t in _roots.ToList())
            {
                if (!t.Active) { _roots.Remove(t); continue; }
                if (t.TargetGone()) { t.DoKill(); continue; }
                if (!t.Playing || t.Completed) continue;
                // Time advances by the frame delta times the tween's own timeScale only. DOTween
                // also multiplies by the global DOTween.timeScale, which does not exist here.
                t.Elapsed += (t.IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime) * t.timeScale;
                t.Goto(t.Elapsed);
                if (t.Completed && t.AutoKill) t.DoKill();
            }
        }
    }

    internal static class Easing
    {
        internal static float Evaluate(Ease ease, float t)
        {
            t = Mathf.Clamp01(t);
            const float halfPi = Mathf.PI / 2f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * halfPi);
                case Ease.OutSine: return Mathf.Sin(t * halfPi);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Mathf.Pow(1f - t, 3f);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
                default: return 1f - (1f - t) * (1f - t); // OutQuad, DOTween's default ease
            }
        }
    }
}
