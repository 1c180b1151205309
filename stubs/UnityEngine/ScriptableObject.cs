// Stand-in for Unity's ScriptableObject: data objects outside any scene, made by CreateInstance or
// loaded from `.asset` files; Awake and OnEnable are called when one is made or loaded.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Wake(so);
            return so;
        }

        internal static void Wake(ScriptableObject so)
        {
            foreach (var message in new[] { "Awake", "OnEnable" })
            {
                var m = Engine.FindMethod(so.GetType(), message);
                if (m != null && m.GetParameters().Length == 0) Engine.InvokeLogged(so, m, null);
            }
        }
    }
}
