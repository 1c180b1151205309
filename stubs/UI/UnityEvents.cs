// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners and
// serialized persistent calls (a target object and a method name, as set in a prefab).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>A listener set in the prefab: the method of that name on the target, with the event's arguments or none.</summary>
    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new();
        [NonSerialized] private List<Delegate> _listeners;

        private List<Delegate> Listeners => _listeners ??= new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls?.Count ?? 0;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].m_MethodName;
        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].m_Target;
        public void RemoveAllListeners() => Listeners.Clear();

        protected void AddDelegate(Delegate d)
        {
            if (d != null) Listeners.Add(d);
        }

        protected void RemoveDelegate(Delegate d)
        {
            // Only the first equal listener is removed, so a listener added twice needs two
            // removals. Unity's UnityEvent removes every runtime listener with the same target and
            // method.
            int i = Listeners.FindIndex(x => x.Equals(d));
            if (i >= 0) Listeners.RemoveAt(i);
        }

        /// <summary>Persistent calls first, then a snapshot of the runtime listeners; exceptions go to the caller as in Unity.</summary>
        protected IEnumerable<Delegate> PrepareInvoke(object[] args)
        {
            foreach (var call in m_PersistentCalls ?? Enumerable.Empty<PersistentCall>())
            {
                if (call?.m_Target == null || string.IsNullOrEmpty(call.m_MethodName)) continue;
                var (method, withArgs) = FindMethod(call.m_Target.GetType(), call.m_MethodName, args);
                if (method == null)
                {
                    Debug.LogError($"UnityEvent: no method '{call.m_MethodName}' on {call.m_Target}");
                    continue;
                }
                try { method.Invoke(call.m_Target, withArgs ? args : null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
            }
            return Listeners.ToList();
        }

        private static (MethodInfo, bool) FindMethod(Type type, string name, object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo none = null;
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(flags | BindingFlags.DeclaredOnly).Where(m => m.Name == name && !m.IsGenericMethodDefinition))
                {
                    var ps = m.GetParameters();
                    // A method that takes the event's arguments is preferred over a parameterless
                    // one of that name. This stub has no fixed arguments or call state, which
                    // Unity's persistent calls use to decide what is passed and whether the call
                    // runs.
                    if (ps.Length == args.Length && ps.Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok)) return (m, true);
                    if (ps.Length == 0) none ??= m;
                }
            }
            return (none, false);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
            foreach (UnityAction d in PrepareInvoke(Array.Empty<object>())) d();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> d in PrepareInvoke(new object[] { arg0 })) d(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> d in PrepareInvoke(new object[] { arg0, arg1 })) d(arg0, arg1);
        }
    }
}
