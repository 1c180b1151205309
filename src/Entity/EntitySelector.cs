/*
 * Draws a selection ring for an entity as a LineRenderer circle of radius _radius, just above the
 * local XZ plane. Start sets the CapsuleCollider radius to match. Enable and Disable show and hide
 * the ring by restoring or zeroing the point count.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CapsuleCollider))]
    [RequireComponent(typeof(LineRenderer))]
    public class EntitySelector : MonoBehaviour
    {
        private const int RenderSegments = 128;
        [SerializeField] private float _radius;

        [SerializeField] private Color _color;

        private LineRenderer _lineRenderer;
        private CapsuleCollider _collider;

        public float Radius
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _radius;
        }

        private void Awake()
        {
            _lineRenderer = GetComponent<LineRenderer>();
            _collider = GetComponent<CapsuleCollider>();
        }

        private void Start()
        {
            _lineRenderer.startWidth = 0.01f;
            _lineRenderer.endWidth = 0.01f;
            // One extra point repeats the start so the loop closes, giving 129 points for 128
            // segments.
            _lineRenderer.positionCount = RenderSegments + 1;
            _lineRenderer.useWorldSpace = false;
            _collider.radius = _radius;

            Draw();
        }

        public void Enable()
        {
            _lineRenderer.positionCount = RenderSegments + 1;
            Draw();
        }

        public void Disable()
        {
            // Hides the circle by dropping all points; Enable restores them and redraws.
            _lineRenderer.positionCount = 0;
        }

        public void Draw()
        {
            _lineRenderer.startColor = _color;
            _lineRenderer.endColor = _color;

            // Step is 2π/128, so after 128 steps the last point lands at angle 2π, back on the
            // first point. The 0.01 height lifts the ring slightly above the plane.
            const float Step = Mathf.PI * 2f / RenderSegments;

            float angle = 0f;

            for (int i = 0; i < (RenderSegments + 1); i++)
            {
                float x = _radius * Mathf.Cos(angle);
                float y = _radius * Mathf.Sin(angle);

                var position = new Vector3(x, .01f, y);
                _lineRenderer.SetPosition(i, position);

                angle += Step;
            }
        }
    }
}
