/*
 * Draws an on-screen panel with buttons that start a host or a client on the NetworkManager of the
 * same GameObject, or leave the session. The _isConnected flag mirrors whether this component
 * started a session, choosing which buttons appear and turning repeated start or stop calls into
 * no-ops. OnDisable shuts the manager down when it is still a connected client.
 */
using System;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Network
{
    [RequireComponent(typeof(NetworkManager))]
    [DisallowMultipleComponent]
    public sealed class TestSessionGenerator : MonoBehaviour
    {
        private NetworkManager _networkManager;

        /// <summary>
        /// Set only after a successful start, and reset by stop or disable.
        /// </summary>
        private bool _isConnected;

        private void Awake()
        {
            _networkManager =
                GetComponent<NetworkManager>().AssertNotNull();
        }

        private void OnDisable()
        {
            // A manager that is not a connected client is left as it is.
            if (!_networkManager.IsConnectedClient)
            {
                return;
            }

            // ReSharper disable once Unity.ClientNotConnectedTransportRuntimeCall
            _networkManager.Shutdown();
            _isConnected = false;
        }

        private void OnGUI()
        {
            // Connected shows only the Leave button; otherwise both start buttons are shown.
            if (_isConnected)
            {
                using var stopButtonScope = new GUILayout.VerticalScope(
                    new GUIStyle { fontSize = 20 });

                if (GUILayout.Button("Leave"))
                {
                    StopInternal();
                }
            }
            else
            {
                using var startButtonScope = new GUILayout.VerticalScope(
                    new GUIStyle { fontSize = 20 });

                if (GUILayout.Button("Start Host"))
                {
                    StartHostInternal();
                }

                if (GUILayout.Button("Start Client"))
                {
                    StartClientInternal();
                }
            }
        }

        private void StartHostInternal()
        {
            if (_isConnected)
            {
                return;
            }

            // StartHost returning false throws, so _isConnected stays false.
            if (!_networkManager.StartHost())
            {
                throw new InvalidOperationException("Cannot start host");
            }

            _isConnected = true;
        }

        private void StartClientInternal()
        {
            if (_isConnected)
            {
                return;
            }

            // A failed client start throws before the flag is set.
            if (!_networkManager.StartClient())
            {
                throw new InvalidOperationException("Cannot start client");
            }

            _isConnected = true;
        }

        private void StopInternal()
        {
            if (!_isConnected)
            {
                return;
            }

            // ReSharper disable once Unity.ClientNotConnectedTransportRuntimeCall
            _networkManager.Shutdown(true);

            _isConnected = false;
        }
    }
}
