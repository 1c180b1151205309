using System;

namespace Obriren.Entity
{
    /// <summary>
    /// The entities an attack interacts with. Two flags under three sets of names: Monster, Enemy
    /// and MONSTER are the same flag, and so are Champion, Player and OPPONNENT.
    /// </summary>
    [Flags]
    public enum AttackTargets
    {
        None = 0,
        Monster = 1 << 0,
        Champion = 1 << 1,
        ALL = Monster | Champion,

        Enemy = Monster,
        MONSTER = Monster,
        Player = Champion,
        OPPONNENT = Champion,
    }
}
