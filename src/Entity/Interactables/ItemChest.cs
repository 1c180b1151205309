/*
 * A chest that players can open over the network. A nearby client's interaction sends a request to
 * the server. The server sets a shared opened flag, drops loot above the chest, and turns off its
 * collider if the chest is single-use. Every instance listens for changes to that flag so its
 * visuals can follow. A separate server request can close the chest again, but only when it is not
 * single-use.
 */
using Obriren.Entity.Items;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using Unity.Netcode;

namespace Obriren.Entity.Interactables
{
    /// <summary>
    /// 아이템이 나오는 상자
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    [RequireComponent(typeof(Collider))]
    public sealed class ItemChest : NetworkBehaviour, IInteraction
    {
        [Header("Chest Settings")]
        [SerializeField] private bool _oneTimeUse = true;

        [Header("Drop Settings")]
        [SerializeField, Range(0f, 1f)] private float _dropChance = 1f;
        [SerializeField, Range(1, 10)] private int _maxDropItems = 3;

        /// <summary>
        /// Only the server can write this flag, and it is replicated to clients. CanInteract,
        /// TryInteraction and both server RPCs all read it.
        /// </summary>
        private readonly NetworkVariable<bool> _isOpened = new(writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// This value is local to each instance and is not replicated. It is set only by trigger
        /// events from colliders tagged Player.
        /// </summary>
        private bool _playerNearby;

        public int InteractionPriority => 1;
        public bool CanInteract => !_isOpened.Value && _playerNearby;

        public void SetInteractionUiVisible(bool isVisible)
        {
        }

        public bool TryInteraction(InputAction.CallbackContext ctx, GameObject interactor)
        {
            // Only the started phase is accepted, so one press sends one request. A true result
            // means the request was sent, not that the chest actually opened.
            if (!ctx.started || _isOpened.Value)
                return false;

            OpenChestServerRpc();
            return true;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // The handler is subscribed before the current value is read, so a late-joining client
            // still shows a chest that is already open.
            _isOpened.OnValueChanged += OnOpenedChanged;
            UpdateVisuals(_isOpened.Value);
        }

        public override void OnNetworkDespawn()
        {
            _isOpened.OnValueChanged -= OnOpenedChanged;
            base.OnNetworkDespawn();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!other.CompareTag("Player"))
                return;

            _playerNearby = true;
        }

        private void OnTriggerExit(Collider other)
        {
            if (!other.CompareTag("Player"))
                return;

            _playerNearby = false;
        }

        [ServerRpc(RequireOwnership = false)]
        private void OpenChestServerRpc()
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            // The server checks again because several clients may pass their local check before
            // the flag replicates. Only the first request to arrive opens the chest.
            if (!IsServer || _isOpened.Value)
                return;

            _isOpened.Value = true;

            // 상자 위치에서 아이템 드롭
            Vector3 dropPosition = transform.position + Vector3.up * 0.5f;

            // If no spawner instance exists, the chest still counts as opened but drops nothing.
            NetworkItemEntitySpawnerExtended.Instance?.DropMonsterLoot(
                dropPosition,
                _dropChance,
                _maxDropItems
            );

            // 일회용인 경우 상호작용 비활성화
            if (_oneTimeUse)
            {
                Collider col = GetComponent<Collider>();
                if (col != null)
                    col.enabled = false;
            }
        }

        private void OnOpenedChanged(bool previousValue, bool newValue)
        {
            UpdateVisuals(newValue);
        }

        private void UpdateVisuals(bool isOpened)
        {

        }

        [ServerRpc(RequireOwnership = false)]
        public void ResetChestServerRpc()
        {
            NetworkManager networkManager = NetworkManager;
            if (networkManager == null || !networkManager.IsListening)
                return;

            // Single-use chests are never reset, so they stay opened.
            if (_oneTimeUse || !IsServer)
                return;

            _isOpened.Value = false;

            Collider col = GetComponent<Collider>();
            if (col != null)
                col.enabled = true;
        }
    }
}
