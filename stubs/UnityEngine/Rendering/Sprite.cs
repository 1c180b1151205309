// Stand-in for Unity's Sprite: a rectangle of a texture with its pivot and pixels per unit; its mesh
// (vertices, uv, triangles) and physics outline are the full rectangle.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        // A blank placeholder (art that no file describes): 100x100 pixels at 100 a unit, pivot in the centre.
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; } = new Rect(0f, 0f, 100f, 100f);
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's lower left corner, as Unity's.</summary>
        public Vector2 pivot { get; private set; } = new Vector2(50f, 50f);
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        // Corners in local units: lower left, upper left, upper right, lower right.
        private Vector2[] Corners()
        {
            var b = bounds;
            return new[] { new Vector2(b.min.x, b.min.y), new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.max.x, b.min.y) };
        }

        public Vector2[] vertices => Corners();
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };

        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : rect.width;
                float h = texture != null && texture.height > 0 ? texture.height : rect.height;
                return new[]
                {
                    new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h),
                    new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h),
                };
            }
        }

        public int GetPhysicsShapeCount() => 1;
        public int GetPhysicsShapePointCount(int shapeIdx) => shapeIdx == 0 ? 4 : 0;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            physicsShape.Clear();
            if (shapeIdx == 0) physicsShape.AddRange(Corners());
            return physicsShape.Count;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>pivot is relative to the rect (0..1), as Unity's.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
            name = texture?.name ?? "",
        };
    }
}
