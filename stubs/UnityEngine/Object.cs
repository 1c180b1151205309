// Stand-in for Unity's UnityEngine.Object: names, instance ids, Unity's "== null" for destroyed
// objects, Instantiate, Destroy at the end of the frame, DontDestroyOnLoad and the Find*ByType calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _instanceId = _nextId++;
        private string _name = "";
        internal bool _destroyed;

        public string name
        {
            get => this is Component c && !(c.gameObject is null) ? c.gameObject.name : _name;
            set { if (this is Component c && !(c.gameObject is null)) c.gameObject.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        public override int GetHashCode() => _instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        /// <summary>
        /// Gives the short type name, as "Cube (GameObject)". Unity's ToString uses the full type
        /// name, as "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        internal bool IsAlive => !_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, position, rotation, true);
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, null, null, false);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, null, null, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, position, rotation, true);

        public static T FindAnyObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects<T>(false).ToArray();
        /// <summary>
        /// Both overloads ignore the sort mode, so results come in the order Engine.FindObjects
        /// yields them. Unity sorts them by instance ID when FindObjectsSortMode.InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindObjects<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).ToArray();
    }

    /// <summary>
    /// Only these combined values are named here. Unity also names single flags such as
    /// DontSaveInEditor, NotEditable, DontSaveInBuild and DontUnloadUnusedAsset.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }
}
