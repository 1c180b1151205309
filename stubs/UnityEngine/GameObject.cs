// Stand-in for Unity's GameObject: components, children (through its Transform), SetActive,
// activeSelf / activeInHierarchy, tags, layers and the tag look-ups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        private bool _activeSelf = true;
        internal bool _isPrefabAsset;
        internal bool _dontDestroy;
        internal int _scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = Engine.CurrentSceneHandle;
            var t = new Transform();
            t.AttachTo(this);
            _components.Add(t);
            Engine.Register(this);
            foreach (var type in components) AddComponent(type);
        }

        /// <summary>A GameObject that belongs to an asset (a prefab) and never gets lifecycle calls.</summary>
        internal static GameObject CreateAsset(string name)
        {
            var prev = Engine.CreatingAsset;
            Engine.CreatingAsset = true;
            try { return new GameObject(name) { _isPrefabAsset = true }; }
            finally { Engine.CreatingAsset = prev; }
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag, unlike Unity, which throws when an undefined tag is
        /// set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(_scene);

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || _isPrefabAsset) return false;
                var p = transform.parent;
                return _activeSelf && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// CompareTag only compares strings and has no check that the tag is defined, unlike Unity,
        /// which reports an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Engine.ActiveChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                if (type == typeof(RectTransform) && !(_components[0] is RectTransform)) ReplaceTransform(new RectTransform());
                return _components[0];
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (r != null && !r.IsAbstract && GetComponent(r) == null) AddComponent(r);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.AttachTo(this);
            _components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            var old = (Transform)_components[0];
            t.AttachTo(this);
            t.CopyFrom(old);
            _components[0] = t;
        }

        internal void RemoveComponent(Component c) => _components.Remove(c);

        public Component[] GetComponents(Type type) => _components.Where(c => type.IsInstanceOfType(c) && c.IsAlive).ToArray();
        public T GetComponent<T>() => (T)(object)_components.FirstOrDefault(c => c is T && c.IsAlive);
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c.IsAlive);
        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.GetType().Name == type && c.IsAlive);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(c => c is T && c.IsAlive).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !_isPrefabAsset) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            // The includeInactive argument is never read, so components on inactive objects are
            // always included, unlike Unity, which skips them unless includeInactive is true.
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>This object and its descendants, depth first, in child order.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy && !_isPrefabAsset) yield break;
            yield return this;
            foreach (var child in transform._children.ToList())
            {
                foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
            }
        }

        /// <summary>
        /// The options argument is not passed on, so RequireReceiver and DontRequireReceiver act
        /// alike here, whereas in Unity only RequireReceiver reports an error when no method
        /// receives the message.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => Engine.SendMessage(this, methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => Engine.SendMessage(this, methodName, null);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var g in Walk(false).ToList()) Engine.SendMessage(g, methodName, value);
        }

        /// <summary>
        /// The name must match exactly, with no path lookup, unlike Unity, where a name containing
        /// '/' is followed as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        /// <summary>
        /// This gives only an empty object named after the type, while Unity also adds a mesh, a
        /// renderer and a collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
}
