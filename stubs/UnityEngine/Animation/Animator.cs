// Stand-in for Unity's Animator: one layer of states (the controller's clips); each frame after Update
// it takes a pending trigger's transition, advances the state time, fires the clip's animation events
// on its GameObject and, at the end of a non-looping clip, returns to the default state (entering it again
// when the clip exits).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        [NonSerialized] private AnimationClip _clip;
        [NonSerialized] private float _time;
        [NonSerialized] private bool _fromStart;
        [NonSerialized] private int _version;
        [NonSerialized] private bool _wasLive;
        private readonly Dictionary<int, float> _floats = new();
        private readonly Dictionary<int, int> _ints = new();
        private readonly Dictionary<int, bool> _bools = new();
        private readonly HashSet<int> _triggers = new();
        private readonly Dictionary<string, List<StateMachineBehaviour>> _behaviours = new();

        public Animator() => AnimatorSystem.Register(this);

        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }
        /// <summary>
        /// Stored only: no transform is moved by this stub, whereas Unity applies the clip's root
        /// motion when this is true.
        /// </summary>
        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; _clip = null; _time = 0f; _behaviours.Clear(); _version++; }
        }

        #region parameters

        public static int StringToHash(string name) => Crc32(name);

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.GetValueOrDefault(id);
        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => _ints.GetValueOrDefault(id);
        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.GetValueOrDefault(id);

        #endregion

        #region states

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        /// <summary>
        /// The layer argument is ignored by every Play overload: this stub has a single layer.
        /// Unity instead checks the layer index against the controller's layers.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => Play(_controller?.Find(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime) => Play(_controller?.Find(stateNameHash), layer, normalizedTime);

        // As Unity: without a normalized time, playing the current state again does not restart it.
        private void Play(AnimationClip state, int layer, float normalizedTime)
        {
            if (_controller == null) { Debug.LogWarning("Animator is not playing an AnimatorController"); return; }
            if (state == null) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (state == _clip) return;
                normalizedTime = 0f;
            }
            Enter(state, normalizedTime * state.length);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            EnsureState();
            if (_clip == null) return default;
            float len = _clip.length;
            float n = len > 0f ? _time / len : 1f;
            // For a non-looping clip this stub clamps normalizedTime at 1 once the clip ends. In
            // Unity, normalizedTime keeps growing past 1 while the state stays on its last frame.
            return new AnimatorStateInfo(_clip.name, len, _clip.isLooping ? n : Mathf.Min(n, 1f), _clip.isLooping, speed);
        }

        /// <summary>
        /// Transitions here switch states at once, with no blend. So this always returns default,
        /// unlike Unity, which reports the target state while a transition is running.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// Always false, because transitions in this stub take no time. Unity returns true during a
        /// transition's blend.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        private void EnsureState()
        {
            if (_clip == null && _controller?.DefaultState != null) Enter(_controller.Find(_controller.DefaultState), 0f);
        }

        private void Enter(AnimationClip state, float time)
        {
            if (_clip != null) ForBehaviours(_clip.name, b => b.OnStateExit(this, GetCurrentAnimatorStateInfo(0), 0));
            _clip = state;
            _time = time;
            _fromStart = true;
            _version++;
            ForBehaviours(state.name, b => b.OnStateEnter(this, GetCurrentAnimatorStateInfo(0), 0));
        }

        private void ForBehaviours(string state, Action<StateMachineBehaviour> call)
        {
            if (_controller == null || !_controller.Behaviours.TryGetValue(state, out var types)) return;
            if (!_behaviours.TryGetValue(state, out var list))
                _behaviours[state] = list = types.Select(t => (StateMachineBehaviour)ScriptableObject.CreateInstance(t)).ToList();
            foreach (var b in list)
            {
                try { call(b); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        #endregion

        #region frame

        /// <summary>One frame: state reset when disabled, trigger transitions, time, events, end of clip.</summary>
        internal void Tick(float dt)
        {
            bool live = IsAlive && enabled && gameObject != null && gameObject.activeInHierarchy;
            if (!live)
            {
                // As Unity, a disabled animator forgets its state and parameters unless told to keep them.
                if (_wasLive && !keepAnimatorStateOnDisable && IsAlive)
                {
                    _clip = null; _time = 0f; _version++;
                    _floats.Clear(); _ints.Clear(); _bools.Clear(); _triggers.Clear();
                }
                _wasLive = false;
                return;
            }
            _wasLive = true;
            if (_controller == null) return;
            EnsureState();
            TakeTransition();
            Advance(dt * speed);
            if (_clip != null && IsAlive) ForBehaviours(_clip.name, b => b.OnStateUpdate(this, GetCurrentAnimatorStateInfo(0), 0));
        }

        // A set trigger with a transition (from any state or from this one) moves there and is used up; others stay set.
        private void TakeTransition()
        {
            // Only triggers drive transitions here, and only from one named state or from any
            // state. Bool, integer and float parameters are stored but never tested, unlike Unity,
            // whose conditions can use all four parameter types.
            foreach (var (trigger, from, to) in _controller.Transitions)
            {
                int id = StringToHash(trigger ?? "");
                if (!_triggers.Contains(id) || (from != null && from != _clip?.name)) continue;
                _triggers.Remove(id);
                Enter(_controller.Find(to), 0f);
                return;
            }
        }

        private void Advance(float dt)
        {
            var clip = _clip;
            if (clip == null || dt < 0f) return;
            float a = _time, b = a + dt, len = clip.length;
            bool inclusive = _fromStart;
            _fromStart = false;
            _time = b;
            int version = _version;
            var events = clip.events.OrderBy(e => e.time).ToArray();
            if (clip.isLooping && len > 0f)
            {
                int first = Mathf.FloorToInt(a / len), last = Mathf.FloorToInt(b / len);
                for (int c = first; c <= last && c - first < 1000; c++)
                {
                    foreach (var e in events)
                    {
                        float t = c * len + e.time;
                        if ((t > a || (inclusive && t >= a)) && t <= b && !Fire(clip, e, version)) return;
                    }
                }
                return;
            }
            float end = Mathf.Min(b, len);
            foreach (var e in events)
            {
                if ((e.time > a || (inclusive && e.time >= a)) && e.time <= end && !Fire(clip, e, version)) return;
            }
            if (b < len) return;
            if (clip.name != _controller.DefaultState || _controller.Exits.Contains(clip.name)) Enter(_controller.Find(_controller.DefaultState), 0f);
            else _time = len;
        }

        /// <summary>Calls the event's function on the GameObject's MonoBehaviours; false when that changed the state.</summary>
        private bool Fire(AnimationClip clip, AnimationEvent e, int version)
        {
            e.animatorStateInfo = GetCurrentAnimatorStateInfo(0);
            e.isFiredByAnimator = true;
            bool received = false;
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
            {
                var m = Engine.FindMethod(mb.GetType(), e.functionName);
                if (m == null) continue;
                var ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1 && Argument(ps[0].ParameterType, e, out var arg)) args = new[] { arg };
                else if (ps.Length != 0) continue;
                received = true;
                Engine.InvokeLogged(mb, m, args);
            }
            if (!received) Debug.LogError($"'{gameObject.name}' AnimationEvent '{e.functionName}' on animation '{clip.name}' has no receiver! Are you missing a component?");
            return version == _version && IsAlive && gameObject != null && gameObject.activeInHierarchy;
        }

        private static bool Argument(Type type, AnimationEvent e, out object arg)
        {
            arg = type == typeof(string) ? e.stringParameter
                : type == typeof(float) ? e.floatParameter
                : type == typeof(int) ? e.intParameter
                : type.IsEnum ? Enum.ToObject(type, e.intParameter)
                : type == typeof(AnimationEvent) ? e
                : typeof(Object).IsAssignableFrom(type) && (e.objectReferenceParameter is null || type.IsInstanceOfType(e.objectReferenceParameter)) ? e.objectReferenceParameter
                : (object)null;
            return arg != null || typeof(Object).IsAssignableFrom(type) || type == typeof(string);
        }

        #endregion

        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
        {
            uint c = (uint)i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        private static int Crc32(string s)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? "")) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)~crc);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Advances every animator once a frame, after Update and the coroutines.</summary>
    internal static class AnimatorSystem
    {
        private static readonly List<Animator> _animators = new();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Engine.PreLateUpdate += Tick;
            Engine.Resetting += () => _animators.Clear();
        }

        internal static void Register(Animator a) => _animators.Add(a);

        private static void Tick()
        {
            _animators.RemoveAll(a => !a.IsAlive);
            foreach (var a in _animators.ToList()) a.Tick(Time.deltaTime);
        }
    }
}
