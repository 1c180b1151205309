namespace Obriren.Entity.Player
{
    /// <summary>
    /// States of the Pink champion. The declaration order is the priority of the state queue
    /// (SetNextState keeps a candidate only when it is >= NextState): it follows the Priority of
    /// each state's champion action, Idle lowest and Dead highest.
    /// </summary>
    public enum PinkChampionState
    {
        Idle,           // Move: 0
        Walk,           // Move: 0
        BasicAttack,    // 1
        JusticeTackle,  // 1
        Hit,            // 2
        Dash,           // 3
        ChargeAttack,   // 4
        Shift,          // 4
        Ultimate,       // 5
        UltimateAttack, // 5
        UltimateFinish, // 5
        Charge,         // 6
        Stun,           // 7
        Dead,           // 8
    }
}
