// Stand-in for Netcode's NetworkSceneManager: the server loads a scene for everyone through Unity's
// SceneManager; spawned objects go with the old scene or are kept, the new scene's NetworkObjects are
// spawned, then OnLoadComplete is raised for every connected client.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public enum SceneEventProgressStatus
    {
        None, Started, SceneNotLoaded, SceneEventInProgress, InvalidSceneName, SceneFailedVerification, InternalNetcodeError, SceneManagementNotEnabled, ServerOnlyAction,
    }

    public class NetworkSceneManager : IDisposable
    {
        public delegate void OnLoadCompleteDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode);

        private readonly NetworkManager _manager;
        private string _loading;
        private LoadSceneMode _loadingMode;

        public event OnLoadCompleteDelegateHandler OnLoadComplete;

        internal NetworkSceneManager(NetworkManager manager)
        {
            _manager = manager;
            Engine.SceneBuilt += OnSceneBuilt;
        }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!_manager.IsServer)
            {
                Debug.LogWarning("[NetworkSceneManager] Only the server can start a scene event!");
                return SceneEventProgressStatus.ServerOnlyAction;
            }
            if (_loading != null) return SceneEventProgressStatus.SceneEventInProgress;
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
                return SceneEventProgressStatus.InvalidSceneName;
            }
            _loading = sceneName;
            _loadingMode = loadSceneMode;
            if (loadSceneMode == LoadSceneMode.Single) _manager.SpawnManager.PrepareSceneChange();
            // Unity's SceneManager.LoadScene loads at once here, while Netcode loads
            // asynchronously and waits for each client; OnLoadComplete is later raised on the
            // server for every connected client without any client loading.
            SceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        private void OnSceneBuilt(string name, int handle)
        {
            if (_loading == null || name != _loading) return;
            var mode = _loadingMode;
            _loading = null;
            if (!_manager.IsListening) return;
            NetworkSpawnManager.MarkSceneObjects(handle);
            _manager.SpawnManager.SpawnSceneObjects();
            foreach (var clientId in _manager.ConnectedClientsIds.OrderBy(id => id)) OnLoadComplete?.Invoke(clientId, name, mode);
        }

        public void Dispose() => Engine.SceneBuilt -= OnSceneBuilt;
    }
}
