#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Obriren.Items;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Entity.Items {
    /// <summary>
    /// Delegate signatures for item usage, inventory and hold-progress events; slotIndex names the
    /// inventory slot concerned.
    /// </summary>
    public delegate void OnActiveItemUsed(Item item, int slotIndex);
    public delegate void OnConsumableUsed(Item item);
    public delegate void OnItemAdd(Item item);
    public delegate void OnItemAddedToSlot(Item item, int slotIndex);
    /// <summary>
    /// Progress of holding the use input on a slot.
    /// </summary>
    public delegate void OnItemHoldProgress(int slotIndex, float progress);
    public delegate void OnItemRemove(Item item);
    public delegate void OnItemRemovedFromSlot(Item item, int slotIndex);

    /// <summary>
    /// 플레이어의 아이템을 관리하고 서버와 동기화하는 Extended 버전 컴포넌트입니다.
    /// 슬롯 1: 소모품 전용, 슬롯 2~4: 일반 아이템
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed partial class PlayerItemCollectionExtended : NetworkBehaviour {
#region 상수
        [Header("Dependencies")]
        [SerializeField]
        private NetworkItemEntitySpawnerExtended
            _itemEntitySpawner;
        /// <summary>
        /// Slot 1 holds consumables only; AddItem never places a consumable anywhere else.
        /// </summary>
        private const int CONSUMABLE_SLOT_INDEX = 0; // 슬롯 1
        private const int ITEM_SLOT_START_INDEX = 1; // 슬롯 2~4
        private const int MAX_ITEM_SLOTS = 4; // 슬롯 1, 2, 3, 4
        private const float HOLD_TIME_TO_DROP = 2.0f; // 2초 이상 누르면 드랍
        /// <summary>
        /// Must stay below HOLD_TIME_TO_DROP; the window between the two values is where a press
        /// neither uses nor drops.
        /// </summary>
        private const float MAX_HOLD_TIME_TO_USE = 0.5f; // 너무 오래 누르면 사용 취소

        // 사운드 경로
        private const string ItemGetSoundPath = "event:/UI/item_get";
        private const string ItemUseSoundPath = "event:/UI/item_use";
        private const string ItemDropSoundPath = "event:/UI/item_discard";
#endregion

#region 서버 권위 상태 (Inspector 표시용)
        [Header("Current Inventory")]
        [ItemSelector(0)]
        [SerializeField]
        private string _slot1ItemId = "None";

        [ItemSelector(1)]
        [SerializeField]
        private string _slot2ItemId = "None";

        [ItemSelector(2)]
        [SerializeField]
        private string _slot3ItemId = "None";

        [ItemSelector(3)]
        [SerializeField]
        private string _slot4ItemId = "None";
#endregion

#region 서버 전용 데이터
        /// <summary>
        /// Local per-instance array; _slotItemIds is the copy that reaches other peers.
        /// </summary>
        private readonly Item?[] _itemSlots = new Item?[MAX_ITEM_SLOTS]; // 로컬 캐시

        private readonly NetworkList<ushort>
            _slotItemIds = new(readPerm: NetworkVariableReadPermission.Everyone); // 모든 슬롯 아이템 ID 동기화

        private readonly ulong[] _slotInstanceIds = new ulong[MAX_ITEM_SLOTS]; // 각 슬롯의 아이템 인스턴스 ID 저장
#endregion

#region 입력 처리
        private ItemLoader? _itemLoader;
        private readonly float[] _keyHoldTimes = new float[MAX_ITEM_SLOTS]; // 각 슬롯 키 홀드 시간
        private readonly bool[] _keyHolding = new bool[MAX_ITEM_SLOTS]; // 각 슬롯 키 눌림 상태
        private PlayerInput? _playerInput; // 플레이어 입력 시스템
        private readonly InputAction?[] _slotActions = new InputAction[MAX_ITEM_SLOTS]; // Slot1~4 액션들
        private readonly Action<InputAction.CallbackContext>?[]
            _slotStartedHandlers = new Action<InputAction.CallbackContext>[MAX_ITEM_SLOTS]; // 등록된 핸들러들

        private readonly Action<InputAction.CallbackContext>?[]
            _slotCanceledHandlers = new Action<InputAction.CallbackContext>[MAX_ITEM_SLOTS]; // 등록된 핸들러들
#endregion

#region 리스너
        private readonly List<OnItemAddedToSlot> _itemAddListeners = new();
        private readonly List<OnItemRemovedFromSlot> _itemRemoveListeners = new();
        private readonly List<OnConsumableUsed> _consumableUseListeners = new();
        private readonly List<OnActiveItemUsed> _activeItemUseListeners = new();

        /// <summary>
        /// 아이템 추가 이벤트 리스너를 등록/해제합니다.
        /// </summary>
        public event OnItemAddedToSlot? OnItemAddedToSlot {
            add {
                // Duplicate and null subscriptions are ignored, so adding the same delegate twice
                // still calls it once per event.
                if (value == null || _itemAddListeners.Contains(value)) return;
                _itemAddListeners.Add(value);
                Debug.Log($"[ItemCollection] Add 리스너 등록됨. 현재 개수: {_itemAddListeners.Count}");
            }
            remove {
                if (value == null || !_itemAddListeners.Contains(value)) return;
                _itemAddListeners.Remove(value);
                Debug.Log($"[ItemCollection] Add 리스너 제거됨. 현재 개수: {_itemAddListeners.Count}");
            }
        }

        /// <summary>
        /// 아이템 제거 이벤트 리스너를 등록/해제합니다.
        /// </summary>
        public event OnItemRemovedFromSlot? OnItemRemovedFromSlot {
            add {
                if (value == null || _itemRemoveListeners.Contains(value)) return;
                _itemRemoveListeners.Add(value);
                Debug.Log($"[ItemCollection] Remove 리스너 등록됨. 현재 개수: {_itemRemoveListeners.Count}");
            }
            remove {
                if (value == null || !_itemRemoveListeners.Contains(value)) return;
                _itemRemoveListeners.Remove(value);
                Debug.Log($"[ItemCollection] Remove 리스너 제거됨. 현재 개수: {_itemRemoveListeners.Count}");
            }
        }

        /// <summary>
        /// 소모품 사용 이벤트 리스너를 등록/해제합니다.
        /// </summary>
        public event OnConsumableUsed? OnConsumableUsed {
            add {
                if (value != null && !_consumableUseListeners.Contains(value)) {
                    _consumableUseListeners.Add(value);
                }
            }
            remove {
                if (value != null && _consumableUseListeners.Contains(value)) {
                    _consumableUseListeners.Remove(value);
                }
            }
        }

        /// <summary>
        /// 액티브 아이템 사용 이벤트 리스너를 등록/해제합니다.
        /// </summary>
        public event OnActiveItemUsed? OnActiveItemUsed {
            add {
                if (value != null && !_activeItemUseListeners.Contains(value)) {
                    _activeItemUseListeners.Add(value);
                }
            }
            remove {
                if (value != null && _activeItemUseListeners.Contains(value)) {
                    _activeItemUseListeners.Remove(value);
                }
            }
        }

        /// <summary>
        /// 아이템 홀드 진행 이벤트 리스너.
        /// </summary>
        public event OnItemHoldProgress? OnItemHoldProgressUpdated;
#endregion

#region 프로퍼티
        /// <summary>
        /// 현재 보유한 아이템 개수를 반환합니다.
        /// </summary>
        public int ItemCount => _itemSlots.Count(item => item != null);

        /// <summary>
        /// 모든 슬롯이 차있는지 확인합니다.
        /// </summary>
        public bool IsFull => ItemCount >= MAX_ITEM_SLOTS;

        /// <summary>
        /// 현재 추가 처리 중인 아이템의 인스턴스 ID입니다.
        /// 처리가 끝나면 0으로 초기화됩니다.
        /// </summary>
        public ulong LastAddedItemInstanceId { get; private set; }
#endregion
#region 네트워크 콜백

        private void Awake() {
            // Subscribed in Awake and removed in OnDestroy so the handler stays paired with this
            // component's whole lifetime.
            _slotItemIds.OnListChanged += HandleNetworkEvent;
            _playerInput = GetComponent<PlayerInput>();

            // 자식 객체에 PlayerInput이 있을 수 있으므로 부모/자식에서도 검색
            if (_playerInput == null) _playerInput = GetComponentInParent<PlayerInput>();
        }

        private void Start() {
            if (_itemLoader == null) _itemLoader = FindAnyObjectByType<ItemLoader>();

            // ItemEntitySpawner 자동 찾기 (Inspector에서 할당 안 했을 경우)
            if (_itemEntitySpawner == null) _itemEntitySpawner = FindAnyObjectByType<NetworkItemEntitySpawnerExtended>();

            // Only the owning instance binds the slot keys; on other instances the input arrays
            // stay null and OnDestroy skips them.
            if (_playerInput != null && IsOwner) SetupSlotActions();

            // Inventory와 슬롯 아이템 동기화
            SyncSlotsToInventory();
        }

        private void Update() {
            if (!IsOwner) return;

            // 모든 슬롯 키 홀드 시간 업데이트
            for (var i = 0; i < MAX_ITEM_SLOTS; i++)
                if (_keyHolding[i]) {
                    _keyHoldTimes[i] += Time.deltaTime;

                    // 슬롯에 아이템이 있으면 홀드 진행도 업데이트
                    if (_itemSlots[i] != null) {
                        // Progress is hold time over the 2 s drop threshold, clamped to 0..1. For
                        // example, 0.5 s held gives 0.25 and 3 s gives 1.
                        var holdProgress = Mathf.Clamp01(_keyHoldTimes[i] / HOLD_TIME_TO_DROP);
                        Debug.Log($"[Hold Progress] Slot: {i}, Progress: {holdProgress}");
                        OnItemHoldProgressUpdated?.Invoke(i, holdProgress);
                    }

                    // 2초 이상 누른 경우 자동 드랍
                    if (_keyHoldTimes[i] >= HOLD_TIME_TO_DROP) {
                        // The drop request goes to the server and the local slot is not cleared
                        // here, so another Update before the server responds can see the item
                        // still present.
                        DropItem(i);
                        _keyHolding[i] = false;
                        _keyHoldTimes[i] = 0f;
                        OnItemHoldProgressUpdated?.Invoke(i, 0);
                    }
                }
        }

        /// <summary>
        /// 슬롯의 아이템을 인스펙터 표시용 필드로 동기화합니다.
        /// </summary>
        private void SyncSlotsToInventory() {
            // Inspector fields use "None" for an empty slot, matching UpdateSlotDropdown.
            _slot1ItemId = _itemSlots[CONSUMABLE_SLOT_INDEX]?.Id ?? "None"; // 슬롯 1 (Consumable)
            _slot2ItemId = _itemSlots[CONSUMABLE_SLOT_INDEX + 1]?.Id ?? "None"; // 슬롯 2
            _slot3ItemId = _itemSlots[CONSUMABLE_SLOT_INDEX + 2]?.Id ?? "None"; // 슬롯 3
            _slot4ItemId = _itemSlots[CONSUMABLE_SLOT_INDEX + 3]?.Id ?? "None"; // 슬롯 4
        }

        public override void OnNetworkSpawn() {
            base.OnNetworkSpawn();

            // 서버에서 초기화
            if (IsServer) {
                for (var i = 0; i < MAX_ITEM_SLOTS; i++)
                    _slotItemIds.Add(0); // 0 = 비어있음
            }
        }

        public override void OnDestroy() {
            base.OnDestroy();

            _slotItemIds.OnListChanged -= HandleNetworkEvent;

            // 슬롯 액션 해제 - 각각 개별적으로 해제
            for (var i = 0; i < MAX_ITEM_SLOTS; i++)
                if (_slotActions[i] != null) {
                    // 핸들러 제거 (null이 아닌 경우만)
                    if (_slotStartedHandlers[i] != null) {
                        _slotActions[i].started -= _slotStartedHandlers[i];
                    }

                    if (_slotCanceledHandlers[i] != null) {
                        _slotActions[i].canceled -= _slotCanceledHandlers[i];
                    }

                    // 액션 비활성화 및 폐기
                    _slotActions[i].Disable();
                    _slotActions[i].Dispose();
                }
        }

        /// <summary>
        /// Keeps the local slots in step with the synced id list: a slot whose id differs from its
        /// item takes the item of the new id (none for 0), and the add/remove listeners hear of it.
        /// The peer that wrote the list already holds those items, so nothing runs twice there.
        /// </summary>
        private void HandleNetworkEvent(NetworkListEvent<ushort> changeEvent) {
            for (var i = 0; i < MAX_ITEM_SLOTS && i < _slotItemIds.Count; i++) {
                var itemId = _slotItemIds[i];
                var previousItem = _itemSlots[i];
                if ((previousItem == null ? 0 : ushort.Parse(previousItem.Id)) == itemId) continue;

                if (_itemLoader == null) _itemLoader = FindAnyObjectByType<ItemLoader>();
                var item = itemId == 0 ? null : _itemLoader![itemId.ToString()];
                _itemSlots[i] = item;
                UpdateSlotDropdown(i, item?.Id ?? "None");

                if (previousItem != null) InvokeItemRemoveListeners(previousItem, i);
                if (item != null) InvokeItemAddListeners(item, i);
            }
        }
#endregion








#region 배치 시스템
        private void SetupSlotActions() {
            if (_playerInput == null) return;

            for (var i = 0; i < MAX_ITEM_SLOTS; i++) {
                var actionName = $"Slot{i + 1}";
                _slotActions[i] = _playerInput.actions[actionName];

                if (_slotActions[i] == null) continue;

                // 각 슬롯별 핸들러 생성 및 저장
                var slotIndex = i;
                // Handlers are kept in arrays so OnDestroy can unsubscribe the exact same delegate
                // instances; a new lambda would not match and would stay attached.
                _slotStartedHandlers[i] = _ => OnSlotKeyPressed(slotIndex);
                _slotCanceledHandlers[i] = _ => OnSlotKeyReleased(slotIndex);

                // 이벤트 구독 및 액션 활성화
                _slotActions[i].started += _slotStartedHandlers[i];
                _slotActions[i].canceled += _slotCanceledHandlers[i];
                _slotActions[i].Enable();
            }
        }

        /// <summary>
        /// 슬롯 키가 눌렸을 때 호출됩니다.
        /// </summary>
        public void OnSlotKeyPressed(int slotIndex) {
            if (!IsOwner || slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            _keyHolding[slotIndex] = true;
            _keyHoldTimes[slotIndex] = 0f;

            Debug.Log($"[ItemCollection] 슬롯 {slotIndex + 1} 키 눌림");
        }

        /// <summary>
        /// 슬롯 키가 떼어졌을 때 호출됩니다.
        /// </summary>
        public void OnSlotKeyReleased(int slotIndex) {
            if (!IsOwner || slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            var wasHolding = _keyHolding[slotIndex];
            var holdTime = _keyHoldTimes[slotIndex];

            _keyHolding[slotIndex] = false;
            _keyHoldTimes[slotIndex] = 0f;

            // A hold that already reached the drop time in Update has cleared _keyHolding, so the
            // key release that follows does nothing instead of also trying to use the item.
            if (!wasHolding) return; // 이미 처리된 경우

            // 홀드 진행도 초기화
            OnItemHoldProgressUpdated?.Invoke(slotIndex, 0);

            // 짧은 시간 눌렸을 경우 - 아이템 사용
            if (holdTime < HOLD_TIME_TO_DROP) {
                var item = _itemSlots[slotIndex];
                if (item == null) return;

                if (item.IsConsumable() || item.IsActiveItem()) {
                    // 키를 너무 오래 누른 경우 취소
                    if (holdTime < MAX_HOLD_TIME_TO_USE) {
                        UseItemInSlot(slotIndex);
                    }
                    else {
                        Debug.Log($"[ItemCollection] 아이템 사용이 취소되었습니다. (누른 시간: {holdTime:F2}초, 사용 제한: {MAX_HOLD_TIME_TO_USE}초)");
                    }
                }
                else {
                    Debug.Log($"[ItemCollection] 슬롯 {slotIndex + 1}의 패시브 아이템은 사용할 수 없습니다.");
                }
            }
        }

        /// <summary>
        /// 슬롯의 아이템을 사용합니다. (클라이언트 또는 로컬 플레이어만)
        /// </summary>
        public void UseItemInSlot(int slotIndex) {
            if (!IsOwner || slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            var item = _itemSlots[slotIndex];
            if (item == null) return;

            // 소모품 사용
            if (item.IsConsumable()) {
                // 소모품 사용 사운드
                RuntimeManager.PlayOneShot(ItemUseSoundPath);

                // 소모품 사용 로직
                RemoveItemFromSlot(slotIndex);

                // 소비 사용 이벤트 알림
                InvokeConsumableUseListeners(item);

                // 모든 클라이언트에 소모품 사용 알림
                NotifyConsumableUsedServerRpc(ushort.Parse(item.Id));

                Debug.Log($"[ItemCollection] 소모품 사용: {item.Name.Render()}");
            }
            else if (item.IsActiveItem()) {
                // 액티브 아이템 사용
                InvokeActiveItemUseListeners(item, slotIndex);
                Debug.Log($"[ItemCollection] 액티브 아이템 사용: {item.Name.Render()}");
            }
        }

        /// <summary>
        /// 슬롯에서 아이템을 제거합니다.
        /// </summary>
        public void RemoveItemFromSlot(int slotIndex) {
            if (!IsOwner || slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            var item = _itemSlots[slotIndex];
            if (item == null) return;

            _itemSlots[slotIndex] = null;
            // Writing 0 to the synced list marks the slot empty for every reader; only the server
            // may write it, so a client asks the server to.
            if (IsServer) _slotItemIds[slotIndex] = 0;
            else RequestClearSlotServerRpc(slotIndex);
            UpdateSlotDropdown(slotIndex, "None");

            // 슬롯 아이템 제거 이벤트
            InvokeItemRemoveListeners(item, slotIndex);
        }

        /// <summary>
        /// 클라이언트가 비운 슬롯을 서버에서 비웁니다.
        /// </summary>
        [ServerRpc]
        private void RequestClearSlotServerRpc(int slotIndex) {
            if (slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;
            _slotItemIds[slotIndex] = 0;
        }
#endregion


#region 동적 아이템 수집 시스템
        /// <summary>
        /// 아이템을 슬롯에 추가합니다. 소모품은 슬롯 1에, 일반 아이템은 슬롯 2~4에 저장합니다.
        /// Drop 복원을 위해 instanceId도 함께 저장합니다.
        /// </summary>
        public bool AddItem(Item item, ulong instanceId) {
            // IsFull counts all four slots together. A consumable can still be refused when only
            // slot 1 is taken, and a non-consumable when slots 2 to 4 are taken, even though
            // IsFull is false.
            if (IsFull) {
                return false;
            }

            try {
                // The id stays readable through LastAddedItemInstanceId only while the add
                // listeners run synchronously below; the finally block puts it back to 0 on every
                // exit path, including early returns and exceptions.
                LastAddedItemInstanceId = instanceId;

                var slotIndex = -1;
                var isConsumable = item.IsConsumable();

                // 소모품은 슬롯 1에만
                if (isConsumable) {
                    if (_itemSlots[CONSUMABLE_SLOT_INDEX] == null) {
                        slotIndex = CONSUMABLE_SLOT_INDEX;
                    }
                    else {
                        return false; // 슬롯 1에 이미 아이템 있음
                    }
                }
                else {
                    // 일반 아이템은 슬롯 2~4에
                    for (var i = ITEM_SLOT_START_INDEX; i < MAX_ITEM_SLOTS; i++) {
                        if (_itemSlots[i] == null) {
                            slotIndex = i;
                            break;
                        }
                    }

                    if (slotIndex == -1) {
                        return false; // 빈 슬롯 없음
                    }
                }

                // 슬롯에 아이템 저장
                _itemSlots[slotIndex] = item;
                // The instance id is stored per slot so a later drop can hand the same instance id
                // back to the spawner.
                _slotInstanceIds[slotIndex] = instanceId; // ← 각 슬롯의 인스턴스 ID 저장
                // Item.Id must parse as a ushort, or Parse throws. 0 marks an empty slot in the
                // synced list, so an item whose id parses to 0 would look empty to remote readers.
                _slotItemIds[slotIndex] = ushort.Parse(item.Id); // 슬롯 아이템 ID 동기화

                // Inspector에 현재 아이템 표시 업데이트
                UpdateSlotDropdown(slotIndex, item.Id);

                // 아이템 획득 사운드
                RuntimeManager.PlayOneShot(ItemGetSoundPath);

                // 동기식으로 이벤트 발동
                InvokeItemAddListenersSync(item, slotIndex);
                return true;
            }
            finally {
                LastAddedItemInstanceId = 0; // 처리 완료 후 초기화
            }
        }

        /// <summary>
        /// 슬롯에서 아이템을 선택적으로 Drop합니다. (클라이언트 → 서버 RPC 요청)
        /// </summary>
        public void DropItem(int slotIndex) {
            if (!IsOwner || slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            var item = _itemSlots[slotIndex];
            if (item == null) return;

            // Drop할 아이템의 instanceId를 서버에 전달
            var instanceId = _slotInstanceIds[slotIndex]; // ← 각 슬롯의 인스턴스 ID 사용
            Debug.Log($"[ItemCollection] 클라이언트: 슬롯 {slotIndex + 1} 아이템 드랍 요청. Instance ID: {instanceId}");
            
            // 서버에 아이템 드랍 요청
            RequestDropItemFromSlotServerRpc(slotIndex, instanceId);
        }
        [ServerRpc]
        private void RequestDropItemFromSlotServerRpc(int slotIndex, ulong instanceId, ServerRpcParams rpcParams = default) {
            if (slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return;

            // 서버에서 PlayerItemCollectionExtended 찾기
            var playerObject = NetworkManager.Singleton.ConnectedClients[rpcParams.Receive.SenderClientId].PlayerObject;
            var itemContainer = playerObject.GetComponent<PlayerItemCollectionExtended>();

            if (itemContainer == null) return;

            var itemToBeDropped = itemContainer._itemSlots[slotIndex];
            if (itemToBeDropped == null) {
                Debug.LogWarning($"[ItemCollection] 서버: 클라이언트 {rpcParams.Receive.SenderClientId}가 빈 슬롯 {slotIndex + 1} 드랍을 시도했습니다.");
                return;
            }

            Debug.Log($"[ItemCollection] 서버: 클라이언트 {rpcParams.Receive.SenderClientId}의 슬롯 {slotIndex + 1} 아이템({itemToBeDropped.Name.Render()}) 드랍 처리.");

            // 드랍 사운드를 드랍한 플레이어에게만 재생 (클라이언트 전용 RPC)
            var playerClientParams = new ClientRpcParams {
                Send = new ClientRpcSendParams {
                    TargetClientIds = new[] { rpcParams.Receive.SenderClientId }
                }
            };
            // The sound RPC is sent before the slot is cleared; the target list limits delivery to
            // the sender, and the IsOwner check on receipt limits playback to the owning instance.
            PlayDropSoundClientRpc(playerClientParams);

            // The instance id stored for the slot on the server is the one restored, not the id
            // the client sent.
            instanceId = itemContainer._slotInstanceIds[slotIndex];

            // 서버에서 슬롯에서 제거
            itemContainer._itemSlots[slotIndex] = null;
            itemContainer._slotItemIds[slotIndex] = 0;
            // Clearing the instance id means a repeated drop request for the same slot finds it
            // empty and returns early.
            itemContainer._slotInstanceIds[slotIndex] = 0;
            
            // 슬롯 아이템 제거 이벤트 (서버 측 리스너 실행)
            itemContainer.InvokeItemRemoveListeners(itemToBeDropped, slotIndex);

            // 월드에 드랍된 아이템 스폰
            SpawnDroppedItemInWorld(ushort.Parse(itemToBeDropped.Id), playerObject.transform.position, instanceId);
        }

        /// <summary>
        /// 슬롯 번호에 따라 인스펙터의 드롭다운 값을 업데이트합니다.
        /// </summary>
        private void UpdateSlotDropdown(int slotIndex, string itemId) {
            switch (slotIndex) {
                case CONSUMABLE_SLOT_INDEX: // 슬롯 1
                    _slot1ItemId = itemId;
                    break;
                // Pattern guards are used because only slot 1 has a named constant; indices
                // outside 0..3 fall through and leave every field unchanged.
                case var _ when slotIndex == CONSUMABLE_SLOT_INDEX + 1: // 슬롯 2
                    _slot2ItemId = itemId;
                    break;
                case var _ when slotIndex == CONSUMABLE_SLOT_INDEX + 2: // 슬롯 3
                    _slot3ItemId = itemId;
                    break;
                case var _ when slotIndex == CONSUMABLE_SLOT_INDEX + 3: // 슬롯 4
                    _slot4ItemId = itemId;
                    break;
            }
        }

        /// <summary>
        /// 아이템을 월드에 재배치/드랍합니다. (서버 전용)
        /// NetworkItemEntitySpawnerExtended를 통해 월드 엔터티를 스폰합니다.
        /// </summary>
        private void SpawnDroppedItemInWorld(ushort itemId, Vector3 dropPosition, ulong instanceId) {
            // Without a spawner the slot is already cleared above, so the dropped item is removed
            // from the player without appearing in the world.
            if (_itemEntitySpawner == null) {
                Debug.LogError("[ItemCollection] _itemEntitySpawner가 할당되지 않았습니다! Inspector 창을 확인해주세요.");
                return;
            }
            
            _itemEntitySpawner.SpawnDroppedItem(itemId.ToString(), dropPosition, instanceId);
        }
#endregion


#region 네트워크 RPC
        /// <summary>
        /// 아이템이 드랍됐다는 알림을 모든 클라이언트에 전송합니다.
        /// </summary>
        [ClientRpc]
        private void NotifyItemDroppedClientRpc(ushort itemId, ulong playerId, Vector3 dropPosition) {
            Debug.Log($"[Item Drop] Player {playerId} dropped item {itemId} at {dropPosition}");
        }

        /// <summary>
        /// 아이템 드랍 사운드를 재생합니다. (서버에서 드랍한 플레이어에게만 전송)
        /// </summary>
        [ClientRpc]
        private void PlayDropSoundClientRpc(ClientRpcParams clientRpcParams = default) {
            if (!IsOwner) return; // 드랍한 플레이어에게만 재생
            RuntimeManager.PlayOneShot(ItemDropSoundPath);
        }

        /// <summary>
        /// 소모품 사용 알림을 서버를 거쳐 모든 클라이언트에 보냅니다.
        /// </summary>
        [ServerRpc]
        private void NotifyConsumableUsedServerRpc(ushort itemId) {
            NotifyConsumableUsedClientRpc(itemId, OwnerClientId);
        }

        /// <summary>
        /// 소모품 사용을 모든 클라이언트에 알림합니다.
        /// </summary>
        [ClientRpc]
        private void NotifyConsumableUsedClientRpc(ushort itemId, ulong playerId) {
            // Skips the log on the machine of the player who used it, which logged the use itself.
            if (playerId == NetworkManager.LocalClientId) return;

            Debug.Log($"[Item Use] Player {playerId} used consumable {itemId}");
        }
#endregion

#region 이벤트 호출
        /// <summary>
        /// 아이템 추가 이벤트를 동기식으로 호출합니다.
        /// </summary>
        private void InvokeItemAddListenersSync(Item item, int slotIndex) {
            Debug.Log($"[Editor] 아이템 추가 이벤트 발생: {item.Name.Render()} (슬롯 {slotIndex + 1})");
            Debug.Log($"[Editor] 활성 Add 리스너 개수: {_itemAddListeners.Count}");

            // 이벤트 리스트 복사본 생성
            var listenersCopy = _itemAddListeners.ToList();
            foreach (var listener in listenersCopy) {
                if (listener != null) {
                    // Each listener is wrapped on its own, so one throwing listener is logged and
                    // the rest still run. The other Invoke methods below have no such guard, and
                    // an exception there stops the remaining listeners.
                    try {
                        var targetName = listener.Target?.GetType()?.Name ?? "Unknown";
                        var methodName = listener.Method?.Name ?? "Unknown";
                        Debug.Log($"[Editor] 리스너 호출: {targetName}.{methodName}");
                        listener(item, slotIndex);
                    }
                    catch (Exception ex) {
                        Debug.LogError($"[Editor] 리스너 실행 실패: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// 아이템 추가 이벤트를 호출합니다.
        /// </summary>
        private void InvokeItemAddListeners(Item item, int slotIndex) {
            var listenersCopy = _itemAddListeners.ToList();
            foreach (var listener in listenersCopy) {
                listener?.Invoke(item, slotIndex);
            }
        }

        /// <summary>
        /// 아이템 제거 이벤트를 호출합니다.
        /// </summary>
        private void InvokeItemRemoveListeners(Item item, int slotIndex) {
            var listenersCopy = _itemRemoveListeners.ToList();
            foreach (var listener in listenersCopy) {
                listener?.Invoke(item, slotIndex);
            }
        }

        /// <summary>
        /// 소모품 사용 이벤트를 호출합니다.
        /// </summary>
        private void InvokeConsumableUseListeners(Item item) {
            var listenersCopy = _consumableUseListeners.ToList();
            foreach (var listener in listenersCopy) {
                listener?.Invoke(item);
            }
        }

        /// <summary>
        /// 액티브 아이템 사용 이벤트를 호출합니다.
        /// </summary>
        private void InvokeActiveItemUseListeners(Item item, int slotIndex) {
            var listenersCopy = _activeItemUseListeners.ToList();
            foreach (var listener in listenersCopy) {
                listener?.Invoke(item, slotIndex);
            }
        }
#endregion
#region 유틸리티 메서드
        /// <summary>
        /// 특정 슬롯의 아이템을 반환합니다.
        /// </summary>
        public Item? GetItem(int slotIndex) {
            // Out-of-range indices return null the same way an empty slot does, so callers cannot
            // tell the two apart.
            if (slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return null;
            return _itemSlots[slotIndex];
        }

        /// <summary>
        /// 현재 보유 중인 모든 아이템을 반환합니다.
        /// </summary>
        public List<Item?> GetAllItems() {
            // Only occupied slots are added, so list positions do not match slot indices once any
            // slot is empty.
            var items = new List<Item?>();
            for (var i = 0; i < MAX_ITEM_SLOTS; i++) {
                if (_itemSlots[i] != null)
                    items.Add(_itemSlots[i]);
            }

            return items;
        }

        /// <summary>
        /// 현재 보유 중인 아이템의 UI 표시용 문자열을 반환합니다.
        /// </summary>
        public string GetInventoryStatus() {
            var slot1 = _itemSlots[0]?.Name?.Render() ?? "None";
            var slot2 = _itemSlots[1]?.Name?.Render() ?? "None";
            var slot3 = _itemSlots[2]?.Name?.Render() ?? "None";
            var slot4 = _itemSlots[3]?.Name?.Render() ?? "None";
            return $"Slot1: {slot1}, Slot2: {slot2}, Slot3: {slot3}, Slot4: {slot4}";
        }

        /// <summary>
        /// 인스펙터에서 슬롯 아이템을 변경했을 때 호출되는 메서드
        /// </summary>
        public bool SetItemInSlot(int slotIndex, Item? item) {
            if (slotIndex < 0 || slotIndex >= MAX_ITEM_SLOTS) return false;

            // 기존 아이템 제거
            if (_itemSlots[slotIndex] != null) RemoveItemFromSlot(slotIndex);
            // A null item only clears the slot.
            if (item == null) return true;

            // 새 아이템 추가
            _itemSlots[slotIndex] = item;
            _slotItemIds[slotIndex] = ushort.Parse(item.Id);
            UpdateSlotDropdown(slotIndex, item.Id);

            // 슬롯 아이템 추가 이벤트
            InvokeItemAddListeners(item, slotIndex);
            return true;
        }
#endregion
    }
}
