using Obriren.Entity.Player.Data;
using UnityEngine;

namespace Obriren.Entity.Player.Runtime
{
    /// <summary>
    /// The player's stats as the handlers read them, from the character's stats asset.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerStatsRuntime : MonoBehaviour
    {
        [SerializeField] private CharacterStats _stats;

        public float MoveSpeed => _stats.moveSpeed;
        public float DashDistance => _stats.dashDistance;
    }
}
