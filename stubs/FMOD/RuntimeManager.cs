// Stand-in for FMOD for Unity (FMODUnity): RuntimeManager creating event instances and one-shots and
// handing out VCAs, EventReference (a serialized event path) and RuntimeUtils' conversions.
using System;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference
    {
        public GUID Guid;
        public string Path;

        public bool IsNull => string.IsNullOrEmpty(Path) && Guid.IsNull;
        public static EventReference Find(string path) => new EventReference { Path = path };
        public override string ToString() => Path ?? "";
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// Any path gives an instance here; FMOD for Unity throws EventNotFoundException for a path
        /// it cannot find.
        /// </summary>
        public static EventInstance CreateInstance(string path) => new EventInstance { handle = SoundDevice.Create(path) };
        /// <summary>
        /// The Guid is ignored here; FMOD for Unity creates the instance from the reference's Guid.
        /// </summary>
        public static EventInstance CreateInstance(EventReference eventReference) => CreateInstance(eventReference.Path);

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            var instance = CreateInstance(path);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default) => PlayOneShot(eventReference.Path, position);

        public static VCA GetVCA(string path) => new VCA { path = path };

        /// <summary>The instance follows the object's position each frame while it plays.</summary>
        public static void AttachInstanceToGameObject(EventInstance instance, GameObject gameObject, Rigidbody rigidBody = null)
        {
            var i = SoundDevice.Find(instance.handle);
            if (i != null) i.Attached = gameObject != null ? gameObject.transform : null;
        }
    }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec) => new VECTOR { x = vec.x, y = vec.y, z = vec.z };

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos) => new ATTRIBUTES_3D
        {
            position = pos.ToFMODVector(),
            forward = Vector3.forward.ToFMODVector(),
            up = Vector3.up.ToFMODVector(),
        };
    }
}
