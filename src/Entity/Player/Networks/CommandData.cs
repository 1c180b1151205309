using UnityEngine;

namespace Obriren.Entity.Player.Networks
{
    /// <summary>
    /// One command for an entity; MoveDir is the move input of a Move command.
    /// </summary>
    public struct CommandData
    {
        public CommandType Type;
        public Vector2 MoveDir;
    }
}
