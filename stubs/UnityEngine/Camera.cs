// Stand-in for Unity's Camera: Camera.main, and a plain pinhole (or orthographic) projection along the
// camera's forward through its transform: ScreenPointToRay, WorldToScreenPoint, ScreenToWorldPoint.
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>The vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>The first enabled camera of an active object tagged "MainCamera", else the first camera.</summary>
        public static Camera main
        {
            get
            {
                var all = Engine.FindObjects<Camera>(false).Where(c => c.enabled).ToList();
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }

        // Screen pixels to -1..1 across the view, and the half extents of the view at one unit (or for ortho, absolute).
        private Vector2 ToView(Vector3 screen) => new Vector2(screen.x / pixelWidth * 2f - 1f, screen.y / pixelHeight * 2f - 1f);

        private Vector2 HalfExtents => orthographic
            ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect, Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var v = ToView(pos);
            var h = HalfExtents;
            var t = transform;
            if (orthographic) return new Ray(t.position + t.rotation * new Vector3(v.x * h.x, v.y * h.y, nearClipPlane), t.forward);
            var dir = t.rotation * new Vector3(v.x * h.x, v.y * h.y, 1f);
            return new Ray(t.position + dir * nearClipPlane, dir);
        }

        /// <summary>Screen pixels (x, y) and the distance in front of the camera (z).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            var h = HalfExtents;
            float sx = local.x / h.x, sy = local.y / h.y;
            if (!orthographic && local.z != 0f) { sx /= local.z; sy /= local.z; }
            return new Vector3((sx + 1f) * 0.5f * pixelWidth, (sy + 1f) * 0.5f * pixelHeight, local.z);
        }

        /// <summary>The world point at screen pixels (x, y), z units in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var v = ToView(position);
            var h = HalfExtents;
            float scale = orthographic ? 1f : position.z;
            var t = transform;
            return t.position + t.rotation * new Vector3(v.x * h.x * scale, v.y * h.y * scale, position.z);
        }
    }
}
