/*
 * Keeps the server's ordered list of summons spawned for the champion on the same GameObject, and
 * mirrors the list size to every peer through a NetworkVariable. The public spawn and despawn
 * calls run directly on the server and are forwarded from clients by server RPC, so only the
 * server touches the list. Spawning loads a prefab by name from Resources, wires its OnDespawned
 * event to prune the list, and appends it, so index 0 is always the oldest remaining summon.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Entity.Champions;
using Unity.Netcode;
using UnityEngine;


namespace Obriren.Entity.Summon.Implementations
{
    public class SummonPool : NetworkBehaviour
    {
        private List<BaseSummon> _summons = new();
        /// <summary>
        /// Written only by the server and read everywhere through SummonCount; it is reset after
        /// every list change.
        /// </summary>
        private NetworkVariable<int> _summonCount = new(0);
        public int SummonCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _summonCount.Value;
        }
        private BaseChampion _owner;

        private void Start()
        {
            // Caches the champion that becomes each summon's Owner.
            _owner = GetComponent<BaseChampion>();
        }

        public void SpawnSummon(BaseSummon summon)
        {
            if (IsServer)
            {
                // Only the prefab's name crosses the network, and the server loads the prefab
                // itself from Resources.
                SpawnSummonInternal(summon.name);
            }
            else
            {
                SpawnSummonRpc(summon.name);
            }
        }

        public void DespawnAllSummons()
        {
            if (IsServer)
            {
                DespawnAllSummonsInternal();
            }
            else
            {
                DespawnAllSummonsRpc();
            }
        }

        [Rpc(SendTo.Server)]
        private void SpawnSummonRpc(string summonName)
        {
            // Returns when the NetworkManager is missing (the null-conditional makes the whole
            // test true) or is not listening.
            if (!NetworkManager?.IsListening ?? true)
            {
                return;
            }

            SpawnSummonInternal(summonName);
        }

        [Rpc(SendTo.Server)]
        private void DespawnAllSummonsRpc()
        {
            if (!NetworkManager?.IsListening ?? true)
            {
                return;
            }

            DespawnAllSummonsInternal();
        }

        private void SpawnSummonInternal(string summonName)
        {
            // Instantiated 0.2 units below the champion, with the champion's rotation.
            BaseSummon summon = GameObject.Instantiate(Resources.Load<BaseSummon>("Prefab/Summon/" + summonName), transform.position - Vector3.up * 0.2f, transform.rotation);
            NetworkObject networkObject = summon.GetComponent<NetworkObject>();

            // Owner and the despawn handler are set before Spawn so both are in place when the
            // summon's OnNetworkSpawn starts its first action.
            summon.Owner = _owner;
            // Removing a summon that was already pruned does nothing, so this handler stays
            // harmless after DespawnAll or DespawnOldest has dropped the summon.
            summon.OnDespawned += () =>
            {
                _summons.Remove(summon);
                _summonCount.Value = _summons.Count;
            };

            networkObject.Spawn();
            _summons.Add(summon);
            _summonCount.Value = _summons.Count;
        }

        private void DespawnAllSummonsInternal()
        {
            // For a DeathKnight, Despawn only starts the death sequence, so the list is cleared
            // now while the objects remain until their death delay ends.
            foreach (BaseSummon summon in _summons)
            {
                if (summon != null && summon.IsSpawned)
                {
                    summon.Despawn();
                }
            }
            _summons.Clear();
            _summonCount.Value = 0;
        }

        public void DespawnOldestSummon()
        {
            if (IsServer)
            {
                DespawnOldestSummonInternal();
            }
            else
            {
                DespawnOldestSummonRpc();
            }
        }

        [Rpc(SendTo.Server)]
        private void DespawnOldestSummonRpc()
        {
            if (!NetworkManager?.IsListening ?? true)
            {
                return;
            }

            DespawnOldestSummonInternal();
        }

        private void DespawnOldestSummonInternal()
        {
            // Does nothing when the pool is empty.
            if (_summons.Count > 0)
            {
                BaseSummon summon = _summons[0];
                if (summon != null && summon.IsSpawned)
                {
                    summon.Despawn();
                }
                _summons.RemoveAt(0);
                _summonCount.Value = _summons.Count;
            }
        }
    }
}
