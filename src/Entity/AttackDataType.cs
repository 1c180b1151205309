namespace Obriren.Entity
{
    /// <summary>
    /// The attack type being made; carried in <see cref="AttackData"/> for the receivers.
    /// </summary>
    public enum AttackDataType
    {
        Default,
        Single,
        Melee,
        Circle,
        NORMAL,
        REGIONAL,
    }
}
