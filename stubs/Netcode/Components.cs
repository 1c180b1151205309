// Stand-in for Netcode's Unity.Netcode.Components: NetworkTransform (this host owns the transform, so
// teleport moves it) and NetworkRigidbody / NetworkRigidbody2D over the physics stand-in's bodies.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool Interpolate = true;

        /// <summary>
        /// Teleport sets the position, rotation and scale with no authority check. Netcode's
        /// NetworkTransform throws when Teleport is called on a side that cannot commit the
        /// transform.
        /// </summary>
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }

    [RequireComponent(typeof(NetworkTransform))]
    public abstract class NetworkRigidbodyBase : NetworkBehaviour
    {
        [System.NonSerialized] private Rigidbody _rigidbody;
        [System.NonSerialized] private Rigidbody2D _rigidbody2D;

        public Rigidbody Rigidbody => _rigidbody != null ? _rigidbody : _rigidbody = GetComponent<Rigidbody>();
        public Rigidbody2D Rigidbody2D => _rigidbody2D != null ? _rigidbody2D : _rigidbody2D = GetComponent<Rigidbody2D>();

        public void SetLinearVelocity(Vector3 linearVelocity)
        {
            if (Rigidbody != null) Rigidbody.linearVelocity = linearVelocity;
            else if (Rigidbody2D != null) Rigidbody2D.linearVelocity = linearVelocity;
        }

        public Vector3 GetLinearVelocity() => Rigidbody != null ? Rigidbody.linearVelocity : Rigidbody2D != null ? Rigidbody2D.linearVelocity : Vector3.zero;
    }

    [RequireComponent(typeof(Rigidbody))]
    public class NetworkRigidbody : NetworkRigidbodyBase { }

    [RequireComponent(typeof(Rigidbody2D))]
    public class NetworkRigidbody2D : NetworkRigidbodyBase { }
}
