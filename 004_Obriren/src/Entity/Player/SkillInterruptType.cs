namespace Obriren.Entity.Player
{
    /// <summary>
    /// What a running animation lets through (set by the animation event relays): None blocks
    /// every queued state, AnyMove lets everything run, SkillOnly skills but no movement,
    /// DodgeOnly only the dash.
    /// </summary>
    public enum SkillInterruptType
    {
        None = 0,
        AnyMove,
        SkillOnly,
        DodgeOnly,
    }
}
