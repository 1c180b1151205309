using UnityEngine;

namespace Obriren.Entity.Player.Inputs
{
    /// <summary>
    /// The player's input of one frame: UpdateInput reads it, the properties hold it until the
    /// next call.
    /// </summary>
    public interface IInputReader
    {
        void UpdateInput();

        Vector2 Move { get; }
        bool DashTriggered { get; }
        bool AttackTriggered { get; }
        bool Skill1Triggered { get; }
        bool Skill2Triggered { get; }
        bool UltimateTriggered { get; }
    }
}
