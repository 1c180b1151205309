namespace Obriren.Entity
{
    /// <summary>
    /// Sprite indices into the visualizer set's list, for <see cref="AttackDataOptions.SpriteType"/>;
    /// the marker is scaled by the attack's Scale, so the sprite gives only the shape.
    /// </summary>
    public static class AttackRangeSpriteTypes
    {
        public const int Xs = AttackDataResolver.RectangleRangeAttack;
        public const int Xxs = AttackDataResolver.CircleRangeAttack;
    }
}
