using UnityEngine;

namespace Obriren.Entity.Monster
{
    /// <summary>
    /// A monster drawn by a sprite, which the hit flash tints.
    /// </summary>
    public interface IMonsterRenderer
    {
        SpriteRenderer SpriteRenderer { get; }
    }
}
