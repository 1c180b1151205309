/*
 * Sets the player's velocity from the latest direction, given by owner input or by server code.
 * Only the server applies it, once each physics step, scaled by MoveSpeed.
 */
using Obriren.Entity.Player.Runtime;
using Obriren.Utility.Messages;
using UnityEngine;

namespace Obriren.Entity.Player.Handlers
{
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class PlayerMoveHandler : ActionHandlerBase
    {
        Rigidbody2D _rb;
        PlayerStatsRuntime _stats;
        Vector2 _dir;

        void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
            _stats = GetComponent<PlayerStatsRuntime>();
        }

        public override void OnReceiveMessage(string messageName, PlayerInputMessage msg)
        {
            if (!IsMine(msg)) return;          // призначаємо лише власнику
            // Clamping caps diagonal or analog input at length 1, so speed never exceeds
            // MoveSpeed; for instance, (1,1) becomes about (0.71,0.71).
            _dir = Vector2.ClampMagnitude(msg.Move, 1f);
        }

        void FixedUpdate()
        {
            // The direction persists until the next message, so the player keeps moving between
            // inputs.
            if (IsServer)
                _rb.linearVelocity = _dir * _stats.MoveSpeed;
        }

        /// <summary>Викликати з серверного коду — напр. NPC або abilityScript.
        /// Input шлеться локально до власника, сервер сам рухає.</summary>
        public void ApplyMovement(Vector2 dir)
        {
            if (!IsServer) return;
            _dir = Vector2.ClampMagnitude(dir, 1f);
        }
    }
}
