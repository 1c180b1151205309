namespace Obriren.Entity
{
    /// <summary>
    /// Sprite indices into the visualizer set's list, for <see cref="AttackDataOptions.SpriteType"/>.
    /// </summary>
    public static class AttackSpriteType
    {
        public const int Hit = AttackDataResolver.RectangleRangeAttack;
    }
}
