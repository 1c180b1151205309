using Obriren.Entity.Player.Inputs;
using Obriren.Utility.Messages;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Entity.Player.Handlers
{
    /// <summary>
    /// Owner side of the handler set: reads the player's input each frame and sends it through
    /// MessageBroker as a PlayerInputMessage of this client, for the handlers to act on.
    /// </summary>
    [RequireComponent(typeof(PlayerInput))]
    public sealed class PlayerInputSender : NetworkBehaviour
    {
        private IInputReader _reader;

        public override void OnNetworkSpawn()
        {
            // Only the owner reads the devices; remote copies send nothing.
            if (IsOwner) _reader = new UnityInputReader(GetComponent<PlayerInput>());
        }

        private void Update()
        {
            if (_reader == null) return;

            _reader.UpdateInput();
            MessageBroker.Instance.SendMessage(string.Empty, new PlayerInputMessage
            {
                ClientId = NetworkManager.LocalClientId,
                Move = _reader.Move,
                DashPressed = _reader.DashTriggered,
                AttackPressed = _reader.AttackTriggered,
                Skill1Pressed = _reader.Skill1Triggered,
                Skill2Pressed = _reader.Skill2Triggered,
                UltPressed = _reader.UltimateTriggered,
            });
        }
    }
}
