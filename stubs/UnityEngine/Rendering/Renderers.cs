// Stand-in for Unity's Renderer, SpriteRenderer and LineRenderer: what a renderer holds (enabled,
// materials, sorting, sprite, color, flips, line points) and its world bounds; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class Renderer : Component
    {
        private Material[] _shared = Array.Empty<Material>();
        [NonSerialized] private bool _ownsMaterials;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }

        internal virtual string DefaultShader => "Standard";

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { _shared = new[] { value }; _ownsMaterials = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set { _shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); _ownsMaterials = false; }
        }

        // As in Unity, reading material gives this renderer its own copies of the shared materials.
        public Material material
        {
            get { OwnMaterials(); return _shared[0]; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { OwnMaterials(); return (Material[])_shared.Clone(); }
            set => sharedMaterials = value;
        }

        private void OwnMaterials()
        {
            if (_shared.Length == 0 || _shared[0] == null) _shared = new[] { new Material(Shader.Find(DefaultShader)) };
            if (_ownsMaterials) return;
            _shared = _shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            _ownsMaterials = true;
        }

        /// <summary>What it draws, in its own space; null when nothing.</summary>
        internal virtual Bounds? LocalBounds() => null;

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() =>
            LocalBounds() is Bounds b ? Collider.WorldAabb(transform, b.center, b.size) : new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        private Vector2 _size;
        private bool _hasSize;

        internal override string DefaultShader => "Sprites/Default";

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get => _hasSize ? _size : sprite != null ? (Vector2)sprite.bounds.size : Vector2.zero; set { _size = value; _hasSize = true; } }

        internal override Bounds? LocalBounds()
        {
            if (sprite == null) return null;
            var b = sprite.bounds;
            if (drawMode != SpriteDrawMode.Simple) b.size = new Vector3(size.x, size.y, 0f);
            return b;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set { int n = Math.Max(0, value); Array.Resize(ref _positions, n); }
        }

        // As Unity, an index past the points logs an error and changes nothing.
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return _positions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }

        internal override Bounds? LocalBounds()
        {
            if (_positions.Length == 0) return null;
            var b = new Bounds(_positions[0], Vector3.zero);
            foreach (var p in _positions) b.Encapsulate(p);
            return b;
        }

        internal override Bounds WorldBounds() => useWorldSpace && LocalBounds() is Bounds b ? b : base.WorldBounds();
    }
}
