/*
 * Reads six named actions from a PlayerInput's action asset and exposes a per-frame snapshot of
 * them. The constructor looks up and enables the actions once. UpdateInput must then run once per
 * frame, because the properties only return what the last call captured; reading them before the
 * first call gives default values.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Entity.Player.Inputs
{
    public sealed class UnityInputReader : IInputReader
    {
        private readonly InputAction _move, _dash, _attack, _skill1, _skill2, _ultimate;

        private Vector2 _moveValue;
        private bool _dashTrig, _attackTrig, _skill1Trig, _skill2Trig, _ultimateTrig;

        public UnityInputReader(PlayerInput playerInput)
        {
            // The asset's string indexer finds an action by name, so a name missing from the asset
            // makes the constructor fail instead of leaving a field null.
            _move = playerInput.actions["Move"];
            _dash = playerInput.actions["Dash"];
            _attack = playerInput.actions["Attack"];
            _skill1 = playerInput.actions["Skill1"];
            _skill2 = playerInput.actions["Skill2"];
            _ultimate = playerInput.actions["Ultimate"];

            _move.Enable(); _dash.Enable(); _attack.Enable();
            _skill1.Enable(); _skill2.Enable(); _ultimate.Enable();
        }

        /// <summary>
        /// 매 프레임 인풋을 읽어옵니다.
        /// </summary>
        public void UpdateInput()
        {
            _moveValue = _move.ReadValue<Vector2>();
            // WasPressedThisFrame is true only in the frame a press begins, so a held button
            // triggers once, and a press is lost if UpdateInput skips that frame.
            _dashTrig = _dash.WasPressedThisFrame();
            _attackTrig = _attack.WasPressedThisFrame();
            _skill1Trig = _skill1.WasPressedThisFrame();
            _skill2Trig = _skill2.WasPressedThisFrame();
            _ultimateTrig = _ultimate.WasPressedThisFrame();
        }

        public Vector2 Move => _moveValue;
        public bool DashTriggered => _dashTrig;
        public bool AttackTriggered => _attackTrig;
        public bool Skill1Triggered => _skill1Trig;
        public bool Skill2Triggered => _skill2Trig;
        public bool UltimateTriggered => _ultimateTrig;
    }
}
