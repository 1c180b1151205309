// Stand-in for Unity's SceneManagement: scenes are built by the host's scene builders (no scene
// files); LoadScene unloads all but DontDestroyOnLoad objects, then builds the named scene.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        public string name => _handle == Engine.CurrentSceneHandle ? Engine.CurrentSceneName : "";
        public bool isLoaded => _handle == Engine.CurrentSceneHandle;
        public bool IsValid() => _handle != 0;
        /// <summary>
        /// Always -1 here, unlike Unity, which gives the scene's index in the build settings.
        /// </summary>
        public int buildIndex => -1;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            Engine.SceneBuilt += (name, handle) => sceneLoaded?.Invoke(new Scene(handle), LoadSceneMode.Single);
        }

        public static Scene GetActiveScene() => new Scene(Engine.CurrentSceneHandle);
        public static int sceneCount => 1;
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);
        /// <summary>
        /// The mode is ignored, so Additive also unloads the current scene, unlike Unity, which
        /// keeps the current scene loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.LoadScene(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Engine.LoadScene(sceneName);
            Frames.Post(op.Complete);
            return op;
        }
    }
}
