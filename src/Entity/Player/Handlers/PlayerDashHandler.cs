/*
 * Moves the player in a fixed-speed burst when dash input or a server call arrives. Starting a
 * dash sets the direction and both timers. The server's FixedUpdate then counts the timers down,
 * drives the Rigidbody2D velocity for the dash time and zeroes it afterwards.
 */
using Obriren.Entity.Player.Runtime;
using Obriren.Utility.Messages;
using UnityEngine;

namespace Obriren.Entity.Player.Handlers
{
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class PlayerDashHandler : ActionHandlerBase
    {
        [SerializeField] private float _dashTime = .25f;
        [SerializeField] private float _cooldown = 1f;

        Rigidbody2D _rb;
        PlayerStatsRuntime _stats;
        float _dashSpeed;
        float _dashTimer, _cdTimer;
        Vector2 _dashDir;

        void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
            _stats = GetComponent<PlayerStatsRuntime>();
            // Speed is set so the dash covers DashDistance in _dashTime; for example, 4 units over
            // 0.25 seconds gives 16 units per second. It is computed once here, so later changes
            // to DashDistance have no effect.
            _dashSpeed = _stats.DashDistance / _dashTime;
        }

        public override void OnReceiveMessage(string messageName, PlayerInputMessage msg)
        {
            if (!IsMine(msg)) return;
            if (msg.DashPressed && _cdTimer <= 0f && _dashTimer <= 0f)
            {
                // With no movement input, the dash goes right.
                _dashDir = msg.Move.sqrMagnitude == 0 ? Vector2.right
                                                      : msg.Move.normalized;
                _dashTimer = _dashTime;
                _cdTimer = _cooldown;
            }
        }

        void FixedUpdate()
        {
            if (!IsServer) return;

            if (_cdTimer > 0f) _cdTimer -= Time.fixedDeltaTime;

            if (_dashTimer > 0f)
            {
                _dashTimer -= Time.fixedDeltaTime;
                _rb.linearVelocity = _dashDir * _dashSpeed;
                if (_dashTimer <= 0f) _rb.linearVelocity = Vector2.zero;
            }
        }

        /// <summary>Тригері dash з сервера (NPC, ability-script та інш).</summary>
        public void TriggerDash(Vector2 dir)
        {
            if (!IsServer || _cdTimer > 0f || _dashTimer > 0f) return;
            _dashDir = dir.sqrMagnitude == 0 ? Vector2.right
                                             : dir.normalized;
            _dashTimer = _dashTime;
            _cdTimer = _cooldown;
        }
    }
}
