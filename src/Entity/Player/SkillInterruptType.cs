namespace Obriren.Entity.Player
{
    /// <summary>
    /// What a running animation lets through (set by animation events): None blocks every queued
    /// state, AnyMove lets everything run, SkillOnly and DodgeOnly hold back movement and basic
    /// attacks (under DodgeOnly the Pink champion runs only the dash).
    /// </summary>
    public enum SkillInterruptType
    {
        None = 0,
        AnyMove,
        SkillOnly,
        DodgeOnly,
    }
}
