// Stand-in for Unity's Grid and Tilemap: tiles kept by cell, and the conversions between world
// positions and cells (the cell size of the parent Grid, its swizzle, the tilemap's transform).
using System.Collections.Generic;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public enum CellSwizzle { XYZ, XZY, YXZ, YZX, ZXY, ZYX }

        // Unity's default cell size: a zero axis always maps to cell 0.
        private Vector3 _cellSize = new Vector3(1f, 1f, 0f);
        private Vector3 _cellGap;
        private CellSwizzle _cellSwizzle;

        internal virtual GridLayout Layout => this;

        public Vector3 cellSize { get => Layout._cellSize; set => Layout._cellSize = value; }
        public Vector3 cellGap { get => Layout._cellGap; set => Layout._cellGap = value; }
        public CellSwizzle cellSwizzle { get => Layout._cellSwizzle; set => Layout._cellSwizzle = value; }

        private static int[] Order(CellSwizzle s) => s switch
        {
            CellSwizzle.XZY => new[] { 0, 2, 1 },
            CellSwizzle.YXZ => new[] { 1, 0, 2 },
            CellSwizzle.YZX => new[] { 1, 2, 0 },
            CellSwizzle.ZXY => new[] { 2, 0, 1 },
            CellSwizzle.ZYX => new[] { 2, 1, 0 },
            _ => new[] { 0, 1, 2 },
        };

        // Local axis i holds cell axis Order[i] (as Unity's swizzle: XZY lays the cells' y along local z).
        public Vector3 CellToLocal(Vector3Int cell) => CellToLocalInterpolated(cell);

        public Vector3 CellToLocalInterpolated(Vector3 cell)
        {
            var o = Order(cellSwizzle);
            Vector3 step = cellSize + cellGap, local = default;
            for (int i = 0; i < 3; i++) local[i] = cell[o[i]] * step[o[i]];
            return local;
        }

        public Vector3Int LocalToCell(Vector3 local)
        {
            var o = Order(cellSwizzle);
            Vector3 step = cellSize + cellGap;
            var cell = Vector3Int.zero;
            for (int i = 0; i < 3; i++) cell[o[i]] = step[o[i]] == 0f ? 0 : Mathf.FloorToInt(local[i] / step[o[i]]);
            return cell;
        }

        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(CellToLocal(cell));
        public Vector3Int WorldToCell(Vector3 world) => LocalToCell(transform.InverseTransformPoint(world));
        public Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocalInterpolated(cell + new Vector3(0.5f, 0.5f, 0.5f));
        public Vector3 GetCellCenterWorld(Vector3Int cell) => transform.TransformPoint(GetCellCenterLocal(cell));
    }

    public class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    /// <summary>
    /// Holds only a sprite and a color, while Unity's Tile also has a transform, flags and a
    /// collider type.
    /// </summary>
    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    /// <summary>Cells and their size come from the parent Grid (cell size 1 without one).</summary>
    public class Tilemap : GridLayout
    {
        private readonly Dictionary<Vector3Int, TileBase> _tiles = new();

        internal override GridLayout Layout => layoutGrid != null ? layoutGrid : this;
        public Grid layoutGrid => transform.parent != null ? transform.parent.GetComponentInParent<Grid>() : null;
        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0f);
        public Color color { get; set; } = Color.white;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) _tiles.Remove(position);
            else _tiles[position] = tile;
        }

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var t) && t != null ? t : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;
        public void ClearAllTiles() => _tiles.Clear();
        /// <summary>
        /// Counts the cells that hold a tile, while Unity counts the distinct tile assets in use.
        /// </summary>
        public int GetUsedTilesCount() => _tiles.Count;

        public new Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocalInterpolated(cell + tileAnchor);
        public new Vector3 GetCellCenterWorld(Vector3Int cell) => transform.TransformPoint(GetCellCenterLocal(cell));
    }

    /// <summary>
    /// The empty body draws nothing, while Unity's TilemapRenderer renders the tiles.
    /// </summary>
    public class TilemapRenderer : Renderer { }
}
