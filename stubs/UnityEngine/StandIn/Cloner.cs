// Stand-in for Unity's Object.Instantiate: clones a whole hierarchy (new component instances,
// serialized fields copied, references into the clone re-pointed at the clones), and Unity's
// serialization rules that the cloner and the asset loader share.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent, position, rotation, worldPositionStays, out _);
                case Component c:
                    CloneTree(c.gameObject, parent, position, rotation, worldPositionStays, out var map);
                    return (Object)map[c];
                case ScriptableObject so:
                    {
                        var clone = (ScriptableObject)NewObject(so.GetType());
                        new Copier(new Dictionary<object, object>(ReferenceEqualityComparer.Instance)).CopyFields(so, clone);
                        clone.name = so.name + "(Clone)";
                        ScriptableObject.Wake(clone);
                        return clone;
                    }
                default:
                    {
                        // Other assets (materials, sprites...): a new object with every field of the original, collections copied.
                        var clone = NewObject(original.GetType());
                        for (var t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                        {
                            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                f.SetValue(clone, CopyCollection(f.GetValue(original)));
                        }
                        clone.name = original.name + "(Clone)";
                        return clone;
                    }
            }
        }

        private static object CopyCollection(object value)
        {
            if (value is Array a) return a.Clone();
            if (!(value is IEnumerable) || value is string || value.GetType().Namespace != "System.Collections.Generic") return value;
            var ctor = value.GetType().GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInterface && c.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            return ctor != null ? ctor.Invoke(new[] { value }) : value;
        }

        private static Object NewObject(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                throw new NotSupportedException($"Instantiate: {type.Name} has no parameterless constructor");
            return (Object)Activator.CreateInstance(type, true);
        }

        private static GameObject CloneTree(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            Engine.SuppressLifecycle++;
            try
            {
                var pairs = new List<(Component from, Component to)>();
                root = CreateNode(original, null, true, map, pairs);
                var copier = new Copier(map);
                foreach (var (from, to) in pairs)
                {
                    copier.CopyFields(from, to);
                    if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
                }
                var t = root.transform;
                var ot = original.transform;
                if (position.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation ?? Quaternion.identity;
                }
                else if (parent == null)
                {
                    t.position = ot.position;
                    t.rotation = ot.rotation;
                }
                else if (worldPositionStays)
                {
                    t.position = ot.position;
                    t.rotation = ot.rotation;
                    t.localScale = ot.lossyScale;
                    t.SetParent(parent, true);
                }
                else t.SetParent(parent, false);
            }
            finally
            {
                Engine.SuppressLifecycle--;
            }
            Engine.Activate(root);
            return root;
        }

        private static GameObject CreateNode(GameObject orig, GameObject parent, bool isRoot, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(isRoot ? orig.name + "(Clone)" : orig.name) { tag = orig.tag, layer = orig.layer, isStatic = orig.isStatic, hideFlags = orig.hideFlags };
            map[orig] = go;
            if (orig.transform is RectTransform) go.ReplaceTransform(new RectTransform());
            var t = go.transform;
            var ot = orig.transform;
            map[ot] = t;
            if (t is RectTransform) pairs.Add((ot, t));
            if (parent != null) t.SetParent(parent.transform, false);
            t.localPosition = ot.localPosition;
            t.localRotation = ot.localRotation;
            t.localScale = ot.localScale;
            if (!orig.activeSelf) go.SetActive(false);
            foreach (var c in orig._components.Skip(1).ToList())
            {
                if (!c.IsAlive) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.AttachTo(go);
                go._components.Add(nc);
                Engine.ComponentAdded(nc);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in ot._children.ToList()) CreateNode(child.gameObject, go, false, map, pairs);
            return go;
        }

        /// <summary>Copies serialized values: objects of the cloned hierarchy re-pointed through the map, serializable classes deep-copied.</summary>
        internal sealed class Copier
        {
            private readonly Dictionary<object, object> _map;
            public Copier(Dictionary<object, object> map) { _map = map; }

            public void CopyFields(object from, object to)
            {
                foreach (var f in SerializationRules.Fields(from.GetType()))
                {
                    var value = f.GetValue(from);
                    if (f.IsInitOnly)
                    {
                        // A stand-in's readonly list of serializable values: its contents are copied into the clone's list.
                        if (value is IList src && f.GetValue(to) is IList dst && !ReferenceEquals(src, dst))
                        {
                            dst.Clear();
                            foreach (var e in src) dst.Add(Copy(e));
                        }
                        continue;
                    }
                    var existing = f.GetValue(to);
                    if (value != null && existing != null && !ReferenceEquals(value, existing) && !value.GetType().IsValueType
                        && existing.GetType() == value.GetType() && !(value is Object) && !(value is string) && !(value is IList) && !_map.ContainsKey(value))
                    {
                        // The clone's own instance (from its field initializer) receives the values.
                        _map[value] = existing;
                        CopyFields(value, existing);
                        continue;
                    }
                    f.SetValue(to, Copy(value));
                }
            }

            public object Copy(object v)
            {
                // A null value stays null in the clone; Unity's serializer instead gives a null
                // field of a [Serializable] class (one not marked [SerializeReference]) a new
                // instance.
                if (v == null) return null;
                var t = v.GetType();
                if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
                if (v is Object o) return _map.TryGetValue(o, out var mapped) ? mapped : o;
                if (t.IsValueType)
                {
                    if (!SerializationRules.HasReferences(t)) return v;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        f.SetValue(v, Copy(f.GetValue(v)));  // v is a fresh box from GetValue
                    return v;
                }
                // A class, array or list that is met again returns its first copy, so shared and
                // cyclic references stay shared in the clone; Unity keeps this sharing only for
                // [SerializeReference] fields and otherwise copies each occurrence separately.
                if (_map.TryGetValue(v, out var done)) return done;
                if (t.IsArray)
                {
                    var a = (Array)v;
                    var na = Array.CreateInstance(t.GetElementType(), a.Length);
                    _map[v] = na;
                    for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i)), i);
                    return na;
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)v;
                    var nl = (IList)Activator.CreateInstance(t, list.Count);
                    _map[v] = nl;
                    foreach (var e in list) nl.Add(Copy(e));
                    return nl;
                }
                if (!SerializationRules.IsSerializableClass(t)) return v;
                var n = SerializationRules.NewInstance(t);
                _map[v] = n;
                CopyFields(v, n);
                return n;
            }
        }
    }

    /// <summary>
    /// Which fields Unity serializes (and so Instantiate copies and asset files may set). Project types:
    /// public or [SerializeField]/[SerializeReference] fields, not static/const/readonly/[NonSerialized],
    /// of a serializable type. Stand-in types (like Unity's built-in components, whose whole state is
    /// serialized): every such field whatever its access, auto-property backing fields included; their
    /// runtime-only state is marked [NonSerialized]. Serializable types: primitives, strings, enums,
    /// structs, UnityEngine.Object references, [Serializable] classes, arrays and List&lt;T&gt; of those.
    /// </summary>
    public static class SerializationRules
    {
        internal static readonly Assembly StandInAssembly = typeof(Object).Assembly;
        private static readonly HashSet<Type> Core = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject), typeof(ScriptableObject) };
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> _fields = new();
        private static readonly ConcurrentDictionary<Type, bool> _hasRefs = new();

        /// <summary>The serialized fields of a type and its bases (Unity's own base classes excluded), base first.</summary>
        public static FieldInfo[] Fields(Type type) => _fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && !Core.Contains(b); b = b.BaseType) chain.Insert(0, b);
            return chain.SelectMany(b => b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => IsSerialized(f) || IsStandInReadonlyList(f)).ToArray();
        });

        public static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized || f.IsInitOnly) return false;
            bool byReference = f.IsDefined(typeof(SerializeReference), true);
            if (f.DeclaringType.Assembly != StandInAssembly && !f.IsPublic && !byReference && !f.IsDefined(typeof(SerializeField), true)) return false;
            if (byReference) return !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.FieldType.IsValueType;
            return IsSerializableType(f.FieldType);
        }

        private static bool IsStandInReadonlyList(FieldInfo f) =>
            f.IsInitOnly && !f.IsStatic && !f.IsNotSerialized && f.DeclaringType.Assembly == StandInAssembly
            && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && IsSerializableType(f.FieldType);

        public static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsByRef) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElementType(t.GetGenericArguments()[0]);
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."))) return false;
            // Any struct outside the System namespaces passes, whether or not it is marked
            // [Serializable]; Unity serializes a project's own struct only when it carries
            // [Serializable].
            if (t.IsValueType) return true;
            return IsSerializableClass(t);
        }

        private static bool IsElementType(Type e) => !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializableType(e);

        public static bool IsSerializableClass(Type t) =>
            t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t)
            && !(t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.")));

        /// <summary>True for a struct that holds references (objects, lists...) that a copy must follow.</summary>
        internal static bool HasReferences(Type t)
        {
            if (_hasRefs.TryGetValue(t, out var known)) return known;
            _hasRefs[t] = false;  // guards recursive struct layouts
            bool result = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string) && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            return _hasRefs[t] = result;
        }

        /// <summary>A new instance as Unity's deserializer makes it: the parameterless constructor if any (initializers run), else an empty object.</summary>
        public static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }
    }
}
