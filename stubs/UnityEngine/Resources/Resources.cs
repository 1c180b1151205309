// Stand-in for Unity's Resources: Load / LoadAll read the files under the output's `Resources/`
// folder (prefabs, ScriptableObject assets, text, stand-in formats); art with no file comes back as a
// blank placeholder named after its path.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)AssetStore.Load(path, typeof(T));
        public static Object Load(string path) => AssetStore.Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => AssetStore.Load(path, systemTypeInstance ?? typeof(Object));

        public static T[] LoadAll<T>(string path) where T : Object => AssetStore.LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => AssetStore.LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance) => AssetStore.LoadAll(path, systemTypeInstance ?? typeof(Object));
    }
}
