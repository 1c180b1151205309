/*
 * Lets the owning player pick up or destroy the ground item nearest to them. Trigger enter and
 * exit events collect nearby NetworkItemEntity objects into a set, and UpdateClosestItem picks the
 * nearest one within range and drives the item info UI through ItemUIEvents. F and G key presses,
 * UI buttons and the public Handle methods all lead into TryPickupCurrentItem or
 * TryRemoveCurrentItem. These act directly when running as server (host) and otherwise send a
 * ServerRpc carrying the item's NetworkObjectId. The server checks distance, adds the item to
 * PlayerItemCollectionExtended or discards it, despawns it, and tells only the requesting client
 * through a targeted ClientRpc so it can clear its selection.
 */
using FMODUnity;
using Localization;
using Obriren.Items;
using Obriren.Items.Display;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// 플레이어의 아이템 상호작용을 처리합니다.
    /// - F키: 바닥에 있는 아이템 줍기
    /// - G키: 근처 아이템 제거 (소비)
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerItemCollectionExtended))]
    public sealed class PlayerItemInteraction : NetworkBehaviour
    {
        /// <summary>
        /// Radius in world units within which the nearest tracked item may be selected on the
        /// owner. The server RPCs accept 0.5 beyond it, up to 2.5, as leeway for position
        /// differences between client and server.
        /// </summary>
        private const float INTERACTION_RANGE = 2.0f;
        /// <summary>
        /// FMOD event played when an item is destroyed: on the host in TryRemoveItemDirect, and on
        /// the owning client in RemoveSuccessClientRpc.
        /// </summary>
        private const string ItemBreakSoundPath = "event:/UI/item_break";

        /// <summary>
        /// Items whose triggers the owner's collider currently overlaps. It is a HashSet, so
        /// repeated enter events for the same item add it only once. Entries can become destroyed
        /// Unity objects, which UpdateClosestItem prunes.
        /// </summary>
        private readonly HashSet<NetworkItemEntity> _nearbyItems = new();
        private PlayerInput _playerInput;
        private PlayerItemCollectionExtended _itemCollection;
        /// <summary>
        /// The selection shown in the item info UI. It is null when nothing is tracked or when the
        /// nearest tracked item is farther than INTERACTION_RANGE. It is recomputed only on trigger
        /// enter and exit, not every frame.
        /// </summary>
        private NetworkItemEntity _closestItem;

        private InputAction _interactAction;
        private InputAction _removeAction;

        /// <summary>
        /// Can be false while items are still tracked, when the nearest one lies outside
        /// INTERACTION_RANGE.
        /// </summary>
        public bool HasNearbyItems => _nearbyItems.Count > 0 && _closestItem != null;

        private void Awake()
        {
            _playerInput = GetComponent<PlayerInput>();
            // RequireComponent puts it on the same object. Fetching it in Awake sets it before
            // Start or any trigger callback uses it.
            _itemCollection = GetComponent<PlayerItemCollectionExtended>();
        }

        private void Start()
        {
            // Only the owning instance listens to the static UI events, so a button click acts for
            // the local player and not for every player object in the scene.
            if (IsOwner)
            {
                SubscribeToUIEvents();
            }
        }

        private void SubscribeToUIEvents()
        {
            // UI 버튼 이벤트 구독 (로컬 UI 클릭 → 서버 요청)
            ItemUIEvents.OnRequestPickup += TryPickupCurrentItem;
            ItemUIEvents.OnRequestRemove += TryRemoveCurrentItem;
        }

        private void Update()
        {
            // Non-owner copies of the player must not react to the local keyboard.
            if (!IsOwner)
            {
                return;
            }

            // Keyboard.current is null when no keyboard device is present, and then only the UI
            // buttons and the Handle methods can trigger actions.
            if (Keyboard.current != null)
            {
                if (Keyboard.current.fKey.wasPressedThisFrame)
                {
                    Debug.Log("[PlayerItemInteraction] F키 감지 (Keyboard.current)");
                    TryPickupCurrentItem();
                }

                if (Keyboard.current.gKey.wasPressedThisFrame)
                {
                    Debug.Log("[PlayerItemInteraction] G키 감지 (Keyboard.current)");
                    TryRemoveCurrentItem();
                }
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Tracking runs only on the owner, so on the server _nearbyItems stays empty for
            // remote players. Their requests are checked by distance in the RPCs instead.
            if (!IsOwner)
            {
                return;
            }

            NetworkItemEntity itemEntity = other.GetComponent<NetworkItemEntity>();
            // Entities without item data are ignored, so they can never be selected. Re-adding an
            // already tracked item leaves the set unchanged but still refreshes the selection.
            if (itemEntity != null && itemEntity.Item != null)
            {
                _nearbyItems.Add(itemEntity);
                Debug.Log($"[PlayerItemInteraction] 아이템 감지: {itemEntity.Item.Name.Render()}");
                UpdateClosestItem();
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!IsOwner)
            {
                return;
            }

            NetworkItemEntity itemEntity = other.GetComponent<NetworkItemEntity>();
            if (itemEntity != null)
            {
                // Removed even when its Item is null, so an entry whose data was cleared after
                // entering does not linger.
                _nearbyItems.Remove(itemEntity);

                // Exit된 아이템이 현재 선택된 아이템이면 UI 숨김
                if (_closestItem == itemEntity)
                {
                    // Clearing the selection first makes UpdateClosestItem see a change whenever
                    // it picks another item, so the UI is shown again for the new nearest item
                    // instead of staying hidden.
                    _closestItem = null;
                    ItemUIEvents.HideItemInfo();
                }

                UpdateClosestItem();
                Debug.Log($"[PlayerItemInteraction] 아이템 범위 벗어남: {itemEntity.Item?.Name.Render()}");
            }
        }

        /// <summary>
        /// 외부에서 아이템 줍기 요청
        /// </summary>
        public void HandleItemPickup()
        {
            // Not guarded by IsOwner. On a non-owner copy the selection is always null, because
            // triggers are ignored there, so the call only logs and returns.
            TryPickupCurrentItem();
        }

        /// <summary>
        /// 외부에서 아이템 제거 요청
        /// </summary>
        public void HandleItemRemove()
        {
            TryRemoveCurrentItem();
        }

        /// <summary>
        /// 가장 가까운 아이템을 업데이트하고 UI 표시
        /// </summary>
        private void UpdateClosestItem()
        {
            // Kept so the UI events fire only when the selection actually changes, not on every
            // enter or exit.
            NetworkItemEntity previousClosest = _closestItem;

            // null 체크 및 정리
            _nearbyItems.RemoveWhere(item => item == null);

            // The RemoveWhere above uses Unity's overloaded null comparison, so it drops items
            // destroyed or despawned without an exit event.
            if (_nearbyItems.Count == 0)
            {
                _closestItem = null;
            }
            else
            {
                // 가장 가까운 아이템 찾기
                _closestItem = _nearbyItems
                    .OrderBy(item => Vector3.Distance(transform.position, item.transform.position))
                    .FirstOrDefault();

                // 최대 상호작용 거리 재확인 (OnTriggerExit가 누락될 수 있으므로)
                if (_closestItem != null && Vector3.Distance(transform.position, _closestItem.transform.position) > INTERACTION_RANGE)
                {
                    // Example: the only tracked item is 2.3 units away. It stays in the set but is
                    // not selected, and HasNearbyItems reads false.
                    _closestItem = null;
                }
            }

            // 가장 가까운 아이템이 변경되었으면 UI 업데이트
            if (_closestItem != previousClosest)
            {
                // A selection whose Item has become null is handled like no selection and hides
                // the UI.
                if (_closestItem != null && _closestItem.Item != null)
                {
                    Debug.Log($"[PlayerItemInteraction] 가장 가까운 아이템: {_closestItem.Item.Name.Render()}");
                    ItemUIEvents.ShowItemInfo(_closestItem.Item, _closestItem.transform.position);
                }
                else
                {
                    ItemUIEvents.HideItemInfo();
                }
            }
        }

        /// <summary>
        /// InputAction callbacks that perform the same actions as the F and G polling in Update.
        /// </summary>
        private void OnInteractPerformed(InputAction.CallbackContext context)
        {
            Debug.Log("[PlayerItemInteraction] F키 눌림 (InputAction)!");
            TryPickupCurrentItem();
        }

        private void OnRemovePerformed(InputAction.CallbackContext context)
        {
            Debug.Log("[PlayerItemInteraction] G키 눌림 (InputAction)!");
            TryRemoveCurrentItem();
        }

        /// <summary>
        /// 현재 가장 가까운 아이템 줍기 시도
        /// </summary>
        private void TryPickupCurrentItem()
        {
            // These checks run on the owner. For client requests the server repeats the distance
            // and item checks.
            if (_closestItem == null)
            {
                Debug.Log("[PlayerItemInteraction] 주변에 아이템 없음");
                return;
            }

            if (_itemCollection == null)
            {
                Debug.LogError("[PlayerItemInteraction] ItemCollection이 null!");
                return;
            }

            // A full inventory stops the request before any RPC is sent. The server RPC does not
            // check IsFull itself and relies on AddItem's result.
            if (_itemCollection.IsFull)
            {
                Debug.LogWarning("[PlayerItemInteraction] 인벤토리가 가득 참!");
                return;
            }

            // Below, the host adds and despawns in the same call. A client only sends the id and
            // keeps its selection until PickupSuccessClientRpc arrives.
            Debug.Log($"[PlayerItemInteraction] 픽업 시도: {_closestItem.Item?.Name.Render()}");

            // 호스트/클라이언트 구분하여 처리
            if (NetworkManager.Singleton.IsServer)
            {
                // 서버(호스트)일 경우 직접 처리
                TryPickupItemDirect(_closestItem);
            }
            else
            {
                // 클라이언트일 경우 ServerRpc 호출
                RequestPickupServerRpc(_closestItem.NetworkObjectId);
            }
        }

        /// <summary>
        /// 현재 가장 가까운 아이템 제거 시도
        /// </summary>
        private void TryRemoveCurrentItem()
        {
            // Removal needs no inventory checks, since it only destroys the world item.
            if (_closestItem == null)
            {
                Debug.Log("[PlayerItemInteraction] 주변에 제거할 아이템 없음");
                return;
            }

            Debug.Log($"[PlayerItemInteraction] 제거 시도: {_closestItem.Item?.Name.Render()}");

            // 호스트/클라이언트 구분하여 처리
            if (NetworkManager.Singleton.IsServer)
            {
                // 서버(호스트)일 경우 직접 처리
                TryRemoveItemDirect(_closestItem);
            }
            else
            {
                // 클라이언트일 경우 ServerRpc 호출
                RequestRemoveServerRpc(_closestItem.NetworkObjectId);
            }
        }

        /// <summary>
        /// Host-side pickup for the local player. Unlike RequestPickupServerRpc it makes no
        /// distance check and relies on the owner's INTERACTION_RANGE selection.
        /// </summary>
        private void TryPickupItemDirect(NetworkItemEntity itemEntity)
        {
            if (itemEntity == null || itemEntity.Item == null)
            {
                return;
            }

            // NetworkItemInstanceId 컴포넌트 가져오기
            NetworkItemInstanceId instanceIdComponent = itemEntity.GetComponent<NetworkItemInstanceId>();
            if (instanceIdComponent == null)
            {
                Debug.LogError("[PlayerItemInteraction] NetworkItemInstanceId 컴포넌트가 없습니다!");
                return;
            }

            // Passed to AddItem along with the item data, so the inventory receives the id that
            // the world object held.
            ulong preservedInstanceId = instanceIdComponent.PreservedInstanceId.Value;

            // 인벤토리에 추가
            if (_itemCollection.AddItem(itemEntity.Item, preservedInstanceId))
            {
                Debug.Log($"[PlayerItemInteraction] 아이템 픽업 성공: {itemEntity.Item.Name.Render()} (Instance ID: {preservedInstanceId})");

                // 픽업 성공
                _nearbyItems.Remove(itemEntity);

                // 픽업한 아이템이 현재 선택된 아이템이면 UI 숨김
                if (_closestItem == itemEntity)
                {
                    // Cleared before the despawn, so the UI stops referring to an object that is
                    // about to disappear.
                    _closestItem = null;
                    ItemUIEvents.HideItemInfo();
                }

                // 아이템 제거 (Despawn)
                NetworkObject itemNetObj = itemEntity.NetworkObject;
                // Despawned only after AddItem succeeds, so a failed add leaves the item on the
                // ground.
                if (itemNetObj != null && itemNetObj.IsSpawned)
                {
                    itemNetObj.Despawn();
                }
            }
            else
            {
                // On failure nothing else changes: the item stays tracked and selected.
                Debug.LogError("[PlayerItemInteraction] 아이템 추가 실패!");
            }
        }

        private void TryRemoveItemDirect(NetworkItemEntity itemEntity)
        {
            if (itemEntity == null)
            {
                return;
            }

            // Name captured before the despawn, with "Unknown" as the fallback when the entity has
            // no item data.
            string itemName = itemEntity.Item?.Name.Render() ?? "Unknown";

            // 제거 성공
            _nearbyItems.Remove(itemEntity);

            // 제거한 아이템이 현재 선택된 아이템이면 UI 숨김
            if (_closestItem == itemEntity)
            {
                _closestItem = null;
                ItemUIEvents.HideItemInfo();
            }

            // 아이템 제거 (Despawn)
            NetworkObject itemNetObj = itemEntity.NetworkObject;
            // The break sound and completion log happen only when a spawned object was actually
            // despawned. Host removals sound here, because the host never goes through
            // RemoveSuccessClientRpc.
            if (itemNetObj != null && itemNetObj.IsSpawned)
            {
                itemNetObj.Despawn();
                
                // 아이템 깨짐 사운드 재생
                RuntimeManager.PlayOneShot(ItemBreakSoundPath);
                
                Debug.Log($"[PlayerItemInteraction] 아이템 제거 완료: {itemName}");
            }
        }

        /// <summary>
        /// 서버에 아이템 줍기 요청
        /// </summary>
        [ServerRpc]
        private void RequestPickupServerRpc(ulong itemNetworkObjectId, ServerRpcParams rpcParams = default)
        {
            // Runs on the server. transform.position is the server's copy of the requesting
            // player, and rpcParams carries the sender id used for the reply.
            Debug.Log($"[PlayerItemInteraction] ServerRpc 수신: {itemNetworkObjectId}");

            // When the id is no longer spawned, for example because the item was already
            // despawned, the request is dropped and the client gets no reply.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(itemNetworkObjectId, out NetworkObject itemNetObj))
            {
                Debug.LogError($"[PlayerItemInteraction] NetworkObject를 찾을 수 없음: {itemNetworkObjectId}");
                return;
            }

            NetworkItemEntity itemEntity = itemNetObj.GetComponent<NetworkItemEntity>();
            if (itemEntity == null)
            {
                Debug.LogError("[PlayerItemInteraction] NetworkItemEntity 컴포넌트 없음!");
                return;
            }

            // 서버에서 NetworkItemInstanceId로부터 Instance ID 가져오기
            NetworkItemInstanceId instanceIdComponent = itemNetObj.GetComponent<NetworkItemInstanceId>();
            if (instanceIdComponent == null)
            {
                Debug.LogError("[PlayerItemInteraction] Server: NetworkItemInstanceId 컴포넌트가 없습니다!");
                return;
            }

            ulong preservedInstanceId = instanceIdComponent.PreservedInstanceId.Value;

            // 범위 체크 (약간의 여유)
            float distance = Vector3.Distance(transform.position, itemEntity.transform.position);
            Debug.Log($"[PlayerItemInteraction] 거리: {distance}, 최대: {INTERACTION_RANGE}");

            // Example: an item 2.3 units away passes (limit 2.5), while one 2.7 units away is
            // refused with no reply to the client.
            if (distance > INTERACTION_RANGE + 0.5f)
            {
                Debug.LogWarning($"[PlayerItemInteraction] 너무 멀음: {distance}");
                return;
            }

            // 아이템 데이터 가져오기
            Item item = itemEntity.Item;
            if (item == null)
            {
                Debug.LogError("[PlayerItemInteraction] Item이 null입니다!");
                return;
            }

            Debug.Log($"[PlayerItemInteraction] 아이템 추가 시도: {item.Name.Render()} (Instance ID: {preservedInstanceId})");

            // 아이템을 플레이어 인벤토리에 추가 (인스턴스 ID 전달)
            if (_itemCollection.AddItem(item, preservedInstanceId))
            {
                Debug.Log($"[PlayerItemInteraction] 아이템 추가 성공!");

                // 클라이언트에게 성공 알림
                string itemName = item.Name.Render();

                // The reply goes only to the sender's client; other clients receive nothing from
                // this RPC.
                ClientRpcParams clientRpcParams = new()
                {
                    Send = new ClientRpcSendParams
                    {
                        TargetClientIds = new[] { rpcParams.Receive.SenderClientId }
                    }
                };

                // The reply carries the NetworkObjectId rather than a reference, so the client can
                // still match it against its selection after the object is gone.
                PickupSuccessClientRpc(itemName, itemNetworkObjectId, clientRpcParams);

                // 아이템 제거 (Despawn)
                if (itemNetObj != null && itemNetObj.IsSpawned)
                {
                    itemNetObj.Despawn();
                    Debug.Log($"[PlayerItemInteraction] 아이템 Despawn 완료: {itemName}");
                }
            }
            else
            {
                // A failed add sends no reply, so the client keeps the item selected.
                Debug.LogError("[PlayerItemInteraction] 아이템 추가 실패!");
            }
        }

        /// <summary>
        /// 서버에 아이템 제거 요청
        /// </summary>
        [ServerRpc]
        private void RequestRemoveServerRpc(ulong itemNetworkObjectId, ServerRpcParams rpcParams = default)
        {
            // Unlike pickup, no NetworkItemInstanceId or Item data is required, so any spawned
            // NetworkItemEntity within range can be removed.
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(itemNetworkObjectId, out NetworkObject itemNetObj))
            {
                return;
            }

            NetworkItemEntity itemEntity = itemNetObj.GetComponent<NetworkItemEntity>();
            if (itemEntity == null)
            {
                return;
            }

            // 범위 체크
            float distance = Vector3.Distance(transform.position, itemEntity.transform.position);
            // Same 2.5-unit server limit as pickup. Out-of-range or unknown ids are dropped
            // without a log or a reply.
            if (distance > INTERACTION_RANGE + 0.5f)
            {
                return;
            }

            string itemName = itemEntity.Item?.Name.Render() ?? "Unknown";

            // 클라이언트에게 성공 알림
            ClientRpcParams clientRpcParams = new()
            {
                Send = new ClientRpcSendParams
                {
                    TargetClientIds = new[] { rpcParams.Receive.SenderClientId }
                }
            };

            // No IsSpawned check precedes the despawn, because the object was just found among
            // SpawnedObjects.
            RemoveSuccessClientRpc(itemName, itemNetworkObjectId, clientRpcParams);

            // 아이템 제거
            itemNetObj.Despawn();
        }

        /// <summary>
        /// 클라이언트에게 아이템 획득 성공 알림
        /// </summary>
        [ClientRpc]
        private void PickupSuccessClientRpc(string itemName, ulong itemNetworkObjectId, ClientRpcParams clientRpcParams = default)
        {
            Debug.Log($"[PlayerItemInteraction] 아이템 획득: {itemName}");

            // Compared by NetworkObjectId, so if the owner's selection changed while the request
            // was in flight, the newer selection is kept.
            if (IsOwner && _closestItem != null && _closestItem.NetworkObjectId == itemNetworkObjectId)
            {
                // 가장 가까운 아이템이 UI에 표시 중이면 즉시 삭제
                _nearbyItems.Remove(_closestItem);
                _closestItem = null;
                ItemUIEvents.HideItemInfo();
            }
        }

        /// <summary>
        /// 클라이언트에게 아이템 제거 성공 알림
        /// </summary>
        [ClientRpc]
        private void RemoveSuccessClientRpc(string itemName, ulong itemNetworkObjectId, ClientRpcParams clientRpcParams = default)
        {
            // Reaches only the requesting client, because the server set TargetClientIds to the
            // sender.
            Debug.Log($"[PlayerItemInteraction] 아이템 제거: {itemName}");

            // 소비 사운드 재생 (로컬 플레이어만)
            if (IsOwner)
            {
                // The break sound for client removals plays here, on the requesting client.
                RuntimeManager.PlayOneShot(ItemBreakSoundPath);
            }

            // As on pickup, the selection is cleared only if it is still the removed item.
            if (IsOwner && _closestItem != null && _closestItem.NetworkObjectId == itemNetworkObjectId)
            {
                _nearbyItems.Remove(_closestItem);
                _closestItem = null;
                ItemUIEvents.HideItemInfo();
            }
        }

        public override void OnDestroy()
        {
            // Removed without the owner check of the subscription in Start: IsOwner can already
            // read false during a shutdown, and removing a handler never added does nothing.
            ItemUIEvents.OnRequestPickup -= TryPickupCurrentItem;
            ItemUIEvents.OnRequestRemove -= TryRemoveCurrentItem;

            // The actions are unsubscribed and disabled only when they were assigned. Otherwise
            // input comes from the Keyboard.current polling in Update.
            if (_interactAction != null)
            {
                _interactAction.performed -= OnInteractPerformed;
                _interactAction.Disable();
            }

            if (_removeAction != null)
            {
                _removeAction.performed -= OnRemovePerformed;
                _removeAction.Disable();
            }

            // Called last, so NetworkBehaviour's own teardown runs after the handlers are
            // detached.
            base.OnDestroy();
        }
    }
}
