/*
 * Signs in anonymously to Unity Services, leaves any sessions the player is still joined to, then
 * creates or joins a distributed-authority session of up to four players named by the serialized
 * field, keeping it in _activeSession. NetworkManager callbacks on the same GameObject are
 * subscribed before sign-in and only log, except that the local client's disconnect clears the
 * session reference. OnDestroy, OnApplicationQuit and an on-screen button each leave the session
 * while one is held. Awake must reject a blank name and cache the NetworkManager before Start uses
 * it.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Obriren.Network
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class SampleSessionCreator : MonoBehaviour
    {
        private NetworkManager _networkManager;
        
        /// <summary>
        /// Set only after CreateOrJoinSessionAsync succeeds and cleared when the local client
        /// disconnects; null means there is nothing to leave and hides the button.
        /// </summary>
        private ISession       _activeSession;

        [SerializeField]
        private string _sessionName;

        private void Awake()
        {
            // A null, empty or whitespace-only name such as "  " throws here, before
            // _networkManager is assigned.
            if (string.IsNullOrWhiteSpace(_sessionName))
            {
                throw new InvalidOperationException("Session name must be required.");
            }

            _networkManager = GetComponent<NetworkManager>();
        }

        /// <summary>
        /// As async void, the awaited service calls continue after Start returns, and any failure
        /// along the chain is only logged by the catch below.
        /// </summary>
        private async void Start()
        {
            try
            {
                // Subscribing to various local NetworkManager events:
                _networkManager.OnClientConnectedCallback += OnClientConnected;
                _networkManager.OnClientDisconnectCallback += OnClientDisconnected;
                _networkManager.OnSessionOwnerPromoted += OnSessionOwnerPromoted;

                await UnityServices.InitializeAsync();
                await AuthenticationService.Instance.SignInAnonymouslyAsync();

                Debug.LogFormat("Sign in anonymously with player ID: {0}", AuthenticationService.Instance.PlayerId);

                // Prepare session options:
                var sessionOptions = new SessionOptions
                    {
                        Name = _sessionName,
                        MaxPlayers = 4
                    }.WithDistributedAuthorityNetwork();

                // First leave unnecessary sessions to avoid errors since only one simple session is allowed at a time:
                List<string> sessionIds = await MultiplayerService.Instance.GetJoinedSessionIdsAsync();

                // Each joined session ID is turned back into an ISession through
                // ReconnectToSessionAsync so its LeaveAsync can be awaited; an empty list goes
                // straight to creation.
                foreach (string sessionId in sessionIds)
                {
                    Debug.LogFormat("Joined session: {0}", sessionId);

                    ISession existingSession = await MultiplayerService.Instance.ReconnectToSessionAsync(sessionId);

                    Debug.LogFormat("Try to leave the session {0}", existingSession.Name);

                    await existingSession.LeaveAsync();
                }

                // Try to create a session or join an existing session (session name will be used to decide):
                ISession session = await MultiplayerService.Instance.CreateOrJoinSessionAsync(_sessionName, sessionOptions);

                _activeSession = session;

                Debug.LogFormat("Current session: {0}", _activeSession.Name);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// The leave is started without Unity waiting on it; an exception is only logged.
        /// </summary>
        private async void OnDestroy()
        {
            try
            {
                // Explicitly leave session if it is still there to ensure a proper reference count:
                if (_activeSession != null)
                {
                    await _activeSession.LeaveAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Runs the same guarded leave as OnDestroy, so a session still held at quit is left from
        /// here as well.
        /// </summary>
        private async void OnApplicationQuit()
        {
            try
            {
                // Explicitly leave session if it is still there to ensure a proper reference count:
                if (_activeSession != null)
                {
                    await _activeSession.LeaveAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// The button is drawn only while a session is held; LeaveAsync here does not clear
        /// _activeSession itself, only OnClientDisconnected for the local client does.
        /// </summary>
        public async void OnGUI()
        {
            try
            {
                if (_activeSession == null)
                {
                    return;
                }

                // Simple Button UI to leave current session:
                if (GUI.Button(new Rect(10f, 10f, 200f, 100f), "Leave session"))
                {
                    await _activeSession.LeaveAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private void OnClientConnected(ulong clientId)
        {
            Debug.LogFormat("Client connected: {0}", clientId);
        }

        private void OnClientDisconnected(ulong clientId)
        {
            Debug.LogFormat("Client disconnected: {0}", clientId);

            // Clear a reference to session if it is your client:
            if (clientId == NetworkManager.Singleton.LocalClientId)
            {
                _activeSession = null;
            }
        }

        private void OnSessionOwnerPromoted(ulong sessionOwnerId)
        {
            Debug.LogFormat("Session owner promoted to: {0}", sessionOwnerId);
        }
    }
}
