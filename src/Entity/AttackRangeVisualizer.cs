/*
 * Shows an attack's hit area on the ground and turns on its collider for the attack's active time.
 * The visualizer set instantiates the object, which runs Awake, then calls BindAttackData and
 * BindSprite. Start later binds the stored sprite again and runs a coroutine that fades the area
 * in over the delay, enables the mesh collider, fades out and destroys the mesh and the object.
 * The mesh comes from the sprite's triangles, and the outline from its first physics shape.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using JetBrains.Annotations;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public class AttackRangeVisualizer : MonoBehaviour
    {
        [SerializeField]
        private Sprite _sprite;
        private SpriteRenderer _spriteRenderer;
        private MeshFilter _meshFilter;
        private MeshCollider _meshCollider;
        private LineRenderer _lineRenderer;
        private AttackData _attackData;

        public AttackData AttackData
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _attackData;
        }
        
        [ContextMenu("Bind Sprite")]
        public void BindSprite()
        {
            if (_sprite != null)
            {
                BindSprite(_sprite);
                return;
            }
            
            UnbindSprite();
        }
        
        public void BindAttackData(AttackData attackData)
        {
            _attackData = attackData;

            // The mesh lies in the XZ plane, so the attack's 2D scale maps to X and Z and Y stays
            // 1.
            transform.localScale = new Vector3(attackData.Scale.x, 1, attackData.Scale.y);

            // Renderers stay on only when the attack is visible and is not a local attack of an
            // entity other than the local player's object. Otherwise the outline and fill are
            // hidden, while the collider still turns on later.
            if (_attackData.IsVisible &&
                !(_attackData.IsLocal && _attackData.EntityId != NetworkManager.Singleton.LocalClient.PlayerObject.NetworkObjectId))
            {
                return;
            }
            
            _lineRenderer.enabled = false;
            _spriteRenderer.enabled = false;
        }

        public void BindSprite(Sprite sprite)
        {
            // The collider stays off until the lifecycle coroutine enables it, and the fill starts
            // fully transparent.
            _meshCollider.enabled = false;

            _sprite = sprite;
            _spriteRenderer.sprite = _sprite;
            _spriteRenderer.color = new Color(1, 0, 0, 0);

            // The mesh of an earlier bind is released, as Start binds again after Spawn.
            if (_meshFilter.sharedMesh != null)
            {
                Destroy(_meshFilter.sharedMesh);
            }
            Mesh mesh = SpriteToMesh();
            _meshFilter.mesh = mesh;
            _meshCollider.sharedMesh = mesh;

            DrawLine();
        }
        
        [UsedImplicitly]
        public void UnbindSprite()
        {
            _meshCollider.enabled = false;
            _sprite = null;
            _spriteRenderer.sprite = null;
            _meshFilter.mesh = null;
            _meshCollider.sharedMesh = null;
            _lineRenderer.positionCount = 0;
        }
        
        private Mesh SpriteToMesh()
        {
            Mesh mesh = new Mesh { name = _sprite.name };
            // Sprite vertices are 2D, so x stays x and y becomes z, laying the mesh flat; triangle
            // indices widen from ushort to int.
            mesh.vertices = _sprite.vertices.Select(v => new Vector3(v.x, 0, v.y)).ToArray();
            mesh.uv = _sprite.uv;
            mesh.triangles = _sprite.triangles.Select(i => (int)i).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        
        private void DrawLine()
        {
            // Outline points come from the sprite's first physics shape and are drawn in local
            // space, so they follow the object's scale and rotation.
            var points = new List<Vector2>(_sprite.GetPhysicsShapePointCount(0));
            _sprite.GetPhysicsShape(0, points);

            _lineRenderer.useWorldSpace = false;
            _lineRenderer.positionCount = points.Count;
            _lineRenderer.startColor = Color.red;
            _lineRenderer.endColor = Color.red;
            _lineRenderer.startWidth = 0.01f;
            _lineRenderer.endWidth = 0.01f;

            for (var i = 0; i < points.Count; i++)
            {
                var point = points[i];
                var targetPoint = new Vector3(point.x, 0, point.y);
                _lineRenderer.SetPosition(i, targetPoint);
            }
        }

        /// <summary>
        /// The bind methods and the coroutine use these cached references, so Awake must run first;
        /// Instantiate runs it before Spawn binds.
        /// </summary>
        private void Awake()
        {
            _spriteRenderer = GameObjectUtility.AssertNotNull(GetComponentInChildren<SpriteRenderer>());
            _meshFilter = GameObjectUtility.AssertNotNull(GetComponent<MeshFilter>());
            _meshCollider = GameObjectUtility.AssertNotNull(GetComponent<MeshCollider>());
            _lineRenderer = GameObjectUtility.AssertNotNull(GetComponent<LineRenderer>());
        }

        /// <summary>
        /// Runs after Spawn has bound the attack data, so the coroutine can read it.
        /// </summary>
        private void Start()
        {
            BindSprite();
            StartCoroutine(StartLifecycleAsync());
        }

        private IEnumerator StartLifecycleAsync()
        {
            var displayingAlpha = 0.3f;
            var defaultColor = new Color(1, 0, 0, 0);
            _spriteRenderer.color = defaultColor;

            // With no delay the hit area turns on at once at 0.3 alpha. With a delay it turns on
            // only after the wait or fade-in ends, and then shows at 0.3 alpha.
            if (_attackData.Delay != 0)
            {
                if (!_attackData.ShowsDelay || !_attackData.IsVisible)
                {
                    yield return new WaitForSeconds(_attackData.Delay);
                }
                else
                {
                    yield return _spriteRenderer.DOFade(displayingAlpha, _attackData.Delay).WaitForCompletion();
                }

                _meshCollider.enabled = true;
                _spriteRenderer.color = new Color(1, 0, 0, displayingAlpha);
            }
            else
            {
                _meshCollider.enabled = true;
                _spriteRenderer.color = new Color(1, 0, 0, displayingAlpha);
            }

            // Fades out over Duration plus 0.1 seconds, then frees the mesh this object built. For
            // example, Delay 0.5 and Duration 1 keep the collider on from 0.5 s to about 1.6 s.
            yield return _spriteRenderer.DOFade(0, _attackData.Duration + 0.1f).WaitForCompletion();
            Destroy(_meshFilter.sharedMesh);
            Destroy(gameObject);
        }
    }
}
