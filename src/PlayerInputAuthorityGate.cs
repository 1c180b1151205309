/*
 * Enables and activates PlayerInput only on the owning client once the networked player spawns;
 * remote copies return early and keep their current input state.
 */
using Unity.Netcode;
using UnityEngine.InputSystem;
using UnityEngine;

/// <summary>
/// Order -200 runs this Awake before default-order scripts, so _pi is cached early.
/// </summary>
[RequireComponent(typeof(PlayerInput)), DefaultExecutionOrder(-200)]
public sealed class PlayerInputAuthorityGate : NetworkBehaviour
{
    PlayerInput _pi;
    void Awake() => _pi = GetComponent<PlayerInput>();             // Awake는 Spawn 이전
    public override void OnNetworkSpawn()
    {
        if (!IsOwner) return;                // Remote면 끝
        _pi.enabled = true;               // 방어-심층
        _pi.ActivateInput();              // 로컬만 on
    }
}
