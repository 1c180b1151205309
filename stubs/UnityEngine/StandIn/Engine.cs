// Stand-in for the Unity engine's player loop: object registry, lifecycle messages by reflection in
// Unity's order, fixed steps, Invoke timers, destroy at the end of the frame, scene loading through
// the builders the host registers, and the hooks the other stand-in packages run in each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new();
        private static readonly List<MonoBehaviour> _behaviours = new();
        private static readonly Dictionary<string, Action> _sceneBuilders = new();
        private static readonly List<(Object obj, float time)> _destroyQueue = new();
        private static readonly List<InvokeTimer> _invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo> _methodCache = new();
        private static bool _booted;
        private static bool _resetting;
        private static string _pendingScene;
        private static float _fixedAccumulator;

        /// <summary>True while a prefab or other asset is built: its objects get no lifecycle calls.</summary>
        public static bool CreatingAsset;
        /// <summary>Greater than 0 while Instantiate builds a clone: Awake/OnEnable wait for Activate.</summary>
        public static int SuppressLifecycle;
        public static int CurrentSceneHandle { get; private set; } = 1;
        public static string CurrentSceneName { get; private set; } = "";
        public static bool InFrame { get; private set; }

        /// <summary>Runs at the start of each frame, before Update (input devices and actions).</summary>
        public static event Action EarlyUpdate;
        /// <summary>Runs after Update and the coroutines, before LateUpdate (tweens).</summary>
        public static event Action PreLateUpdate;
        /// <summary>Runs once each fixed step after FixedUpdate (physics), with the step length.</summary>
        public static event Action<float> PhysicsStep;
        /// <summary>Runs at the end of each frame, before destroyed objects go.</summary>
        public static event Action EndOfFrame;
        /// <summary>Runs after a scene's builder has built it (name, handle).</summary>
        public static event Action<string, int> SceneBuilt;
        /// <summary>Runs when the engine is reset (tests): stand-ins drop their static state.</summary>
        public static event Action Resetting;

        public static void RegisterScene(string name, Action build) => _sceneBuilders[name] = build;
        public static bool HasScene(string name) => _sceneBuilders.ContainsKey(name);

        /// <summary>Boots once: the main thread's SynchronizationContext and the [RuntimeInitializeOnLoadMethod] calls.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            MainThreadContext.Install();
            if (_booted) return;
            _booted = true;
            var all = assemblies.Length > 0 ? assemblies : AppDomain.CurrentDomain.GetAssemblies();
            var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (var asm in all)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null) methods.Add((a.loadType, m));
                    }
                }
            }
            // All load types run here in Unity's order, AfterSceneLoad included, while no scene is
            // loaded; Unity calls AfterSceneLoad methods only after the first scene has loaded.
            foreach (var (_, m) in methods.OrderBy(x => LoadOrder(x.Item1)))
            {
                try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        private static int LoadOrder(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4,
        };

        /// <summary>Destroys every object and clears the frame state (between tests).</summary>
        public static void Reset()
        {
            // An object going away may ask for a scene (a session left on destroy): none is built now.
            _resetting = true;
            try { foreach (var go in _objects.ToList()) if (go.transform.parent == null) DestroyNow(go); }
            finally { _resetting = false; }
            _objects.Clear();
            _behaviours.Clear();
            _destroyQueue.Clear();
            _invokes.Clear();
            _pendingScene = null;
            _fixedAccumulator = 0f;
            Coroutines.Clear();
            Time.Reset();
            Resetting?.Invoke();
        }

        #region registry

        internal static void Register(GameObject go)
        {
            if (CreatingAsset) { go._isPrefabAsset = true; return; }
            _objects.Add(go);
        }

        public static IEnumerable<GameObject> AllGameObjects() => _objects.Where(g => !g._destroyed).ToList();

        public static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var go in _objects.ToList())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go._components)
                {
                    if (c is T t && c.IsAlive && (includeInactive || !(c is Behaviour b) || b.enabled)) result.Add(t);
                }
            }
            return result;
        }

        internal static void ComponentAdded(Component c)
        {
            var go = c.gameObject;
            if (go._isPrefabAsset || !(c is MonoBehaviour mb)) return;
            _behaviours.Add(mb);
            if (SuppressLifecycle > 0 || !go.activeInHierarchy) return;
            AwakeAndEnable(mb);
        }

        /// <summary>Awake and OnEnable for every component of a hierarchy built with the lifecycle held back.</summary>
        public static void Activate(GameObject root)
        {
            if (root._isPrefabAsset || !root.activeInHierarchy) return;
            foreach (var go in root.Walk(false).ToList())
            {
                foreach (var mb in go._components.OfType<MonoBehaviour>().ToList())
                {
                    if (!go.activeInHierarchy) break;
                    AwakeAndEnable(mb);
                }
            }
        }

        private static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.IsAlive) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabled && !mb._enabledCalled && mb.IsAlive && mb.gameObject.activeInHierarchy)
            {
                mb._enabledCalled = true;
                Call(mb, "OnEnable");
            }
        }

        private static void DisableCall(MonoBehaviour mb)
        {
            if (!mb._enabledCalled) return;
            mb._enabledCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (go._isPrefabAsset) return;
            if (active)
            {
                Activate(go);
                return;
            }
            foreach (var g in WalkAll(go).ToList())
            {
                foreach (var mb in g._components.OfType<MonoBehaviour>().ToList())
                {
                    Coroutines.StopAll(mb);
                    DisableCall(mb);
                }
            }
        }

        private static IEnumerable<GameObject> WalkAll(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform._children.ToList())
            {
                foreach (var g in WalkAll(child.gameObject)) yield return g;
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour mb) || b.gameObject == null || b.gameObject._isPrefabAsset) return;
            if (SuppressLifecycle > 0 || !b.gameObject.activeInHierarchy) return;
            if (enabled) AwakeAndEnable(mb);
            else DisableCall(mb);
        }

        #endregion

        #region destroy

        internal static void Destroy(Object obj, float delay)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go && go._isPrefabAsset && delay <= 0f) { DestroyNow(obj); return; }
            _destroyQueue.Add((obj, Time.time + delay));
        }

        public static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform._children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in go._components.ToList()) DestroyComponent(c, true);
                    go.transform.parent?._children.Remove(go.transform);
                    go._destroyed = true;
                    _objects.Remove(go);
                    break;
                // Destroying a Transform destroys its whole GameObject here; Unity refuses to
                // destroy a Transform and logs an error instead.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c, false);
                    c.gameObject?.RemoveComponent(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool withObject)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (!c.gameObject._isPrefabAsset)
                {
                    DisableCall(mb);
                    if (mb._awoken) Call(mb, "OnDestroy");
                }
                mb._destroyCts?.Cancel();
                _behaviours.Remove(mb);
                _invokes.RemoveAll(i => i.Owner == mb);
            }
            c._destroyed = true;
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go == null) return;
            // A child object marks its root here, so the whole hierarchy is kept; Unity applies
            // DontDestroyOnLoad only to root objects and logs a warning when it is given a child.
            go.transform.root.gameObject._dontDestroy = true;
        }

        #endregion

        #region scenes

        /// <summary>Unloads the scene's objects (all but DontDestroyOnLoad ones) and builds the named scene; inside a frame, at its end.</summary>
        public static void LoadScene(string name)
        {
            if (_resetting) return;
            if (InFrame) { _pendingScene = name; return; }
            // Outside a frame the scene is built immediately, before this call returns; Unity
            // loads it only in the next frame.
            DoLoadScene(name);
        }

        private static void DoLoadScene(string name)
        {
            if (!_sceneBuilders.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            // Objects destroyed before the load are gone before the new scene starts, as Unity ends the frame first.
            RunDestroyQueue();
            foreach (var go in _objects.ToList())
            {
                if (!go._destroyed && go.transform.parent == null && !go._dontDestroy) DestroyNow(go);
            }
            CurrentSceneHandle++;
            CurrentSceneName = name;
            build();
            SceneBuilt?.Invoke(name, CurrentSceneHandle);
        }

        #endregion

        #region frame

        /// <summary>Runs one frame of 1/60 simulated second.</summary>
        public static void Step()
        {
            MainThreadContext.Install();
            KeepPaceWithRealTime();
            InFrame = true;
            try
            {
                Time.BeginFrame();
                RunStarts();
                _fixedAccumulator += Time.deltaTime;
                while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
                {
                    _fixedAccumulator -= Time.fixedDeltaTime;
                    Time.BeginFixed();
                    ForEachBehaviour("FixedUpdate");
                    PhysicsStep?.Invoke(Time.fixedDeltaTime);
                    Coroutines.Resume(WaitPhase.FixedUpdate);
                    Time.EndFixed();
                }
                EarlyUpdate?.Invoke();
                RunStarts();
                ForEachBehaviour("Update");
                Coroutines.Resume(WaitPhase.Update);
                MainThreadContext.RunPending();
                PreLateUpdate?.Invoke();
                ForEachBehaviour("LateUpdate");
                RunInvokes();
                MainThreadContext.RunPending();
                Coroutines.Resume(WaitPhase.EndOfFrame);
                EndOfFrame?.Invoke();
                RunDestroyQueue();
            }
            finally
            {
                InFrame = false;
            }
            if (_pendingScene != null)
            {
                var s = _pendingScene;
                _pendingScene = null;
                DoLoadScene(s);
            }
        }

        /// <summary>
        /// Simulated time runs as fast as the frames go, but a System.Threading timer (the game's
        /// Task.Delay and the like) counts real time: while any is pending, each frame takes at least
        /// its 1/60 s of real time, so such waits end after as many frames as in Unity.
        /// </summary>
        private static void KeepPaceWithRealTime()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (Timer.ActiveCount > 0 && _lastFrameTimestamp != 0)
            {
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_lastFrameTimestamp, now);
                var frame = TimeSpan.FromSeconds(1.0 / Time.FramesPerSecond);
                if (elapsed < frame) Thread.Sleep(frame - elapsed);
                now = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            _lastFrameTimestamp = now;
        }

        private static long _lastFrameTimestamp;

        /// <summary>Runs frames for the given simulated seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds * Time.FramesPerSecond));
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>Runs frames until the condition holds or the simulated seconds run out; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            int frames = (int)Math.Ceiling(maxSeconds * Time.FramesPerSecond);
            for (int i = 0; i < frames && !condition(); i++) Step();
            return condition();
        }

        /// <summary>OnApplicationQuit on every live behaviour.</summary>
        public static void Quit() => ForEachBehaviour("OnApplicationQuit", requireEnabled: false);

        private static void RunStarts()
        {
            foreach (var mb in _behaviours.ToList())
            {
                if (mb._started || !mb._awoken || !mb.IsAlive || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                mb._started = true;
                var result = Call(mb, "Start");
                if (result is System.Collections.IEnumerator e) mb.StartCoroutine(e);
            }
        }

        private static void ForEachBehaviour(string message, bool requireEnabled = true)
        {
            foreach (var mb in _behaviours.ToList())
            {
                if (!mb.IsAlive || mb.gameObject == null) continue;
                if (requireEnabled && (!mb._started || !mb.enabled || !mb.gameObject.activeInHierarchy)) continue;
                Call(mb, message);
            }
        }

        private static void RunDestroyQueue()
        {
            float now = Time.time;
            var due = _destroyQueue.Where(d => d.time <= now + 1e-6f).ToList();
            _destroyQueue.RemoveAll(d => d.time <= now + 1e-6f);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        #endregion

        #region messages

        public static MethodInfo FindMethod(Type type, string name)
        {
            lock (_methodCache)
            {
                if (_methodCache.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && !m.IsGenericMethodDefinition)
                        .OrderBy(m => m.GetParameters().Length)
                        .FirstOrDefault();
                    if (found != null) break;
                }
                _methodCache[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls a message by name with no arguments; an exception is logged as Unity does.</summary>
        public static object Call(Component target, string name)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return null;
            return InvokeLogged(target, m, null);
        }

        public static object InvokeLogged(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void SendMessage(GameObject go, string methodName, object value)
        {
            foreach (var c in go._components.ToList())
            {
                if (!c.IsAlive || c is Behaviour b && !(c is MonoBehaviour)) continue;
                var m = FindMethod(c.GetType(), methodName);
                if (m == null) continue;
                var ps = m.GetParameters();
                if (ps.Length == 0) InvokeLogged(c, m, null);
                else if (ps.Length == 1) InvokeLogged(c, m, new[] { value ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
            }
        }

        #endregion

        #region invoke

        private sealed class InvokeTimer
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            _invokes.Add(new InvokeTimer { Owner = owner, Method = method, Due = Time.time + delay, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method) => _invokes.RemoveAll(i => i.Owner == owner && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => _invokes.Any(i => i.Owner == owner && i.Method == method);

        private static void RunInvokes()
        {
            foreach (var inv in _invokes.ToList())
            {
                if (inv.Due > Time.time + 1e-6f) continue;
                if (!inv.Owner.IsAlive) { _invokes.Remove(inv); continue; }
                if (inv.Repeat > 0f) inv.Due += inv.Repeat; else _invokes.Remove(inv);
                if (inv.Owner.isActiveAndEnabled || inv.Repeat <= 0f) Call(inv.Owner, inv.Method);
            }
        }

        #endregion
    }

    internal enum WaitPhase { Update, FixedUpdate, EndOfFrame }
}

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
