// The game's Start scene ("Start" in the code, "game" in the host): the scene objects with the
// project's real classes and their inspector values. Objects are built inactive and then activated,
// so every serialized value is in place before Awake, as when Unity loads a scene.
using System;
using Obriren.Localization;
using Obriren.Network;
using Obriren.UI;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Obriren.Host
{
    /// <summary>The game's Start scene (the scene the game starts in).</summary>
    public static class StartSceneBuilder
    {
        /// <summary>The project's input actions asset (maps "Player" and "UI").</summary>
        public const string InputActionsPath = "Input/InputSystem_Actions";

        public static void Build()
        {
            // ExceptionHandler finds the LocalizationLoader in its Awake, so the loader comes first.
            var localization = Make("LocalizationLoader", typeof(LocalizationLoader));
            var ui = Make("UiManager", typeof(UiManager));
            var input = Make("InputManager", typeof(PlayerInput), typeof(InputManager));
            var playerInput = input.GetComponent<PlayerInput>();
            playerInput.actions = Resources.Load<InputActionAsset>(InputActionsPath);
            playerInput.defaultActionMap = "Player";
            var audio = Make("AudioManager", typeof(AudioManager));
            var network = Make("NetworkManager", typeof(NetworkManager), typeof(UnityTransport));
            network.GetComponent<NetworkManager>().NetworkConfig.NetworkTransport = network.GetComponent<UnityTransport>();
            var authentication = Make("AuthenticationManager", typeof(AuthenticationManager));
            var session = Make("SessionConnector", typeof(SessionConnector));
            var exceptions = Make("ExceptionHandler", typeof(ExceptionHandler));
            var eventSystem = Make("EventSystem", typeof(EventSystem));
            var start = Make("StartScene", typeof(StartScene));

            foreach (var go in new[] { localization, ui, input, audio, network, authentication, session, exceptions, eventSystem, start })
            {
                go.SetActive(true);
            }
        }

        private static GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }
    }
}
