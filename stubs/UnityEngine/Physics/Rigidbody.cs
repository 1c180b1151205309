// Stand-in for Unity's Rigidbody and Rigidbody2D: velocity, forces and MovePosition integrated by the
// physics step each fixed step (no gravity, no collision response).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112,
        FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        [NonSerialized] private Vector3 _force;
        [NonSerialized] private Vector3? _movePosition;
        [NonSerialized] private Quaternion? _moveRotation;

        public Rigidbody() => PhysicsWorld.Register(this);

        [field: NonSerialized] public Vector3 linearVelocity { get; set; }
        /// <summary>Radians a second about each world axis.</summary>
        [field: NonSerialized] public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 p) => _movePosition = p;
        public void MoveRotation(Quaternion r) => _moveRotation = r;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _force += force / Mass; break;
                case ForceMode.Acceleration: _force += force; break;
                case ForceMode.Impulse: linearVelocity += force / Mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        private float Mass => mass > 0f ? mass : 1f;

        internal void Step(float dt)
        {
            if (_movePosition is Vector3 p) { transform.position = p; _movePosition = null; }
            if (_moveRotation is Quaternion q) { transform.rotation = q; _moveRotation = null; }
            var accel = _force;
            _force = Vector3.zero;
            if (isKinematic) return;
            var v = (linearVelocity + accel * dt) * (1f / (1f + linearDamping * dt));
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            linearVelocity = v;
            if (v != Vector3.zero) transform.position += v * dt;
            var w = angularVelocity * (1f / (1f + angularDamping * dt));
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            angularVelocity = w;
            if (w != Vector3.zero) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }
    }

    public class Rigidbody2D : Component
    {
        [NonSerialized] private Vector2 _force;
        [NonSerialized] private Vector2? _movePosition;

        public Rigidbody2D() => PhysicsWorld.Register(this);

        [field: NonSerialized] public Vector2 linearVelocity { get; set; }
        /// <summary>
        /// Step never reads angularVelocity or rotates the transform, so a 2D body keeps its
        /// rotation. Unity 2D turns the body about Z by this many degrees a second.
        /// </summary>
        [field: NonSerialized] public float angularVelocity { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 p) => _movePosition = p;

        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            float m = mass > 0f ? mass : 1f;
            if (mode == ForceMode2D.Impulse) linearVelocity += force / m;
            else _force += force / m;
        }

        // Kinematic bodies move by their velocity too (as in Unity 2D); static ones never move.
        internal void Step(float dt)
        {
            if (_movePosition is Vector2 p) { position = p; _movePosition = null; }
            var accel = _force;
            _force = Vector2.zero;
            if (bodyType == RigidbodyType2D.Static) return;
            var v = (linearVelocity + accel * dt) * (1f / (1f + linearDamping * dt));
            linearVelocity = v;
            if (v != Vector2.zero) position += v * dt;
        }
    }
}
