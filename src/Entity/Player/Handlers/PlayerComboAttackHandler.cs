/*
 * Runs a player's melee combo: attack presses from the player's own input advance a step counter,
 * which is sent to the Animator along with the Attack trigger and sets a countdown from the
 * configured windows. The step restarts at zero when presses come further apart than the reset
 * delay, or when the countdown runs out on the server.
 */
using System.Linq;
using Obriren.Entity.Player.Data;
using Obriren.Utility.Messages;
using UnityEngine;

namespace Obriren.Entity.Player.Handlers
{
    [RequireComponent(typeof(Animator))]
    public sealed class PlayerComboAttackHandler : ActionHandlerBase
    {
        Animator _anim;
        float[] _damageArr;
        float[] _windowArr;
        float _resetDelay;
        float _timer;
        int _step;
        float _lastPress;

        void Awake() => _anim = GetComponent<Animator>();

        void Start()
        {
            var rt = GetComponent<PlayerCombatRuntime>();
            // With no combo data the component disables itself and the arrays stay unset.
            if (rt.Combo == null)
            {
                enabled = false;
                return;
            }
            _damageArr = rt.Combo.Damages.ToArray();
            _windowArr = rt.Combo.Windows.ToArray();
            _resetDelay = rt.Combo.ComboResetDelay;
        }

        public override void OnReceiveMessage(string topic, PlayerInputMessage msg)
        {
            if (!IsMine(msg)) return;

            if (msg.AttackPressed)
            {
                // Example: with a delay of 0.8, presses at 1.0 and 2.0 are 1.0 apart, so the step
                // returns to 0.
                if (Time.time - _lastPress > _resetDelay) _step = 0;
                _lastPress = Time.time;

                if (_step >= _damageArr.Length) return;

                TriggerInternal();
            }
        }

        void FixedUpdate()
        {
            if (!IsServer) return;

            if (_timer > 0)
            {
                _timer -= Time.fixedDeltaTime;
                if (_timer <= 0) _step = 0;
            }
        }

        void TriggerInternal()
        {
            _anim.ResetTrigger("Attack");
            _anim.SetInteger("ComboStep", _step);
            _anim.SetTrigger("Attack");

            // Clamping reuses the last window when there are more steps than windows: with two
            // windows, step 3 reads index 1.
            _timer = _windowArr[Mathf.Min(_step, _windowArr.Length - 1)];
            _step++;
        }

        public void TriggerCombo()
        {
            if (!IsServer) return;
            TriggerInternal();
        }
    }
}
