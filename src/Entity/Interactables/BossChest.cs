/*
 * Runs a networked chest that, once opened through an interaction, spawns one configured item
 * above itself. A local interaction call sends a server RPC, and the server sets the replicated
 * opened flag and spawns the item. Each peer reacts to the flag change by playing the open
 * animation and hiding the prompt canvas. Player-tagged trigger contacts set the nearby flag that
 * gates CanInteract, together with the opened flag.
 */
using Obriren.Entity.Items;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Interactables
{
    /// <summary>
    /// 보스 처치 후 특정 아이템을 드랍하는 상자입니다.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    [RequireComponent(typeof(Collider))]
    public sealed class BossChest : NetworkBehaviour, IInteraction
    {
        [Header("Chest Settings")]
        [SerializeField] private bool _oneTimeUse = true;
        [SerializeField] private Animator _chestAnimator;
        
        [Tooltip("이 상자에서 드랍할 특정 아이템의 ID입니다.")]
        [SerializeField] private string _bossItemId = "29";
        [SerializeField] private float _itemScale = 0.5f;

        [Header("UI Settings")]
        [Tooltip("플레이어가 상호작용할 수 있을 때 표시할 UI 캔버스입니다.")]
        [SerializeField] private Canvas _interactionUiCanvas;
        
        private readonly NetworkVariable<bool> _isOpened = new NetworkVariable<bool>(false);
        private bool _playerNearby;

        private void Awake()
        {
            if (_interactionUiCanvas != null) _interactionUiCanvas.gameObject.SetActive(false);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _isOpened.OnValueChanged += OnOpenedChanged;
            // Applies the current value at spawn, so a peer that joins after the chest was opened
            // still fires the Open trigger.
            UpdateVisuals(_isOpened.Value);
        }

        public override void OnNetworkDespawn()
        {
            _isOpened.OnValueChanged -= OnOpenedChanged;
            base.OnNetworkDespawn();
        }

        private void OnTriggerEnter(Collider other)
        {
            // A single flag, not a count: with several players, the first Player-tagged collider
            // to exit clears it.
            if (other.CompareTag("Player")) _playerNearby = true;
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.CompareTag("Player")) _playerNearby = false;
        }

        public int InteractionPriority => 1;
        public bool CanInteract => !_isOpened.Value && _playerNearby;

        public void SetInteractionUiVisible(bool isVisible)
        {
            if (_interactionUiCanvas != null) _interactionUiCanvas.gameObject.SetActive(isVisible);
        }

        public bool TryInteraction(UnityEngine.InputSystem.InputAction.CallbackContext ctx, GameObject interactor)
        {
            // Only the started phase counts, so one press sends one RPC; the server checks the
            // opened flag again because clients may still see a stale value.
            if (!ctx.started || _isOpened.Value) return false;

            // 네트워크 환경에 관계없이 서버 RPC로 처리
            OpenChestServerRpc();
            return true;
        }

        [ServerRpc(RequireOwnership = false)]
        private void OpenChestServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (!IsServer || _isOpened.Value) return;

            // Set before spawning, so a second RPC arriving later returns at the check above and
            // cannot drop a second item.
            _isOpened.Value = true;

            // Half a unit above the chest's pivot.
            Vector3 spawnPosition = transform.position + (Vector3.up * 0.5f);
            NetworkItemEntitySpawnerExtended.Instance?.SpawnDroppedItem(_bossItemId, spawnPosition, 0ul);

            if (_oneTimeUse)
            {
                // This runs only on the server instance.
                var col = GetComponent<Collider>();
                if (col != null) col.enabled = false;
            }
        }

        private void OnOpenedChanged(bool previousValue, bool newValue)
        {
            UpdateVisuals(newValue);
            // Closing only reacts to true, so the prompt is never re-shown here.
            if (newValue && _interactionUiCanvas != null)
                _interactionUiCanvas.gameObject.SetActive(false);
        }

        private void UpdateVisuals(bool isOpened)
        {
            if (isOpened && _chestAnimator != null)
                _chestAnimator.SetTrigger("Open");

            Debug.Log($"BossChest is now {(isOpened ? "Opened" : "Closed")}");
        }
    }
}
