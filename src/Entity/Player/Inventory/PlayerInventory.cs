/*
 * Keeps a replicated list of item IDs for one player and runs a per-item apply step on them. IDs
 * are added on the server through the RPC. Only the server subscribes to list changes, so it
 * applies each ID added after spawn. Every instance applies the IDs already in the list when it
 * spawns.
 */
using System;
using System.Linq;
using Obriren.Entity.Player.Runtime;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Player.Inventory
{
    /// <summary>
    /// 플레이어의 인벤토리 관리.
    /// ItemIds : 아이템 ID 리스트
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStatsRuntime))]
    public sealed partial class PlayerInventory : NetworkBehaviour
    {
        public NetworkList<ushort> ItemIds { get; private set; } = new NetworkList<ushort>();

        private PlayerStatsRuntime _stats;
        private void Awake() => _stats = GetComponent<PlayerStatsRuntime>();

        public override void OnDestroy()
        {
            // Disposes the NetworkList together with the component, before the base cleanup runs.
            ItemIds?.Dispose();
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer) ItemIds.OnListChanged += OnListChanged;
            ApplyAll();
        }

        [ServerRpc]
        public void AcquireItemServerRpc(ushort id)
        {
            // Each ID is held at most once, so acquiring an ID that is already owned changes
            // nothing and raises no list change.
            if (ItemIds.Contains(id)) return;

            ItemIds.Add(id);
        }

        private void ApplyAll()
        {
            foreach (var id in ItemIds) { ApplyItem(id); }
        }

        private void ApplyItem(ushort id)
        {
        }

        private void OnListChanged(NetworkListEvent<ushort> changeEvent)
        {
            if (changeEvent.Type == NetworkListEvent<ushort>.EventType.Add) ApplyItem(changeEvent.Value);
        }
    }
}
