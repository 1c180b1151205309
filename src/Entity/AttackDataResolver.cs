/*
 * Registers a handler once assemblies load, before any scene, that spawns a range visualizer for
 * each AttackData published on the global data bus.
 */
using UnityEngine;

namespace Obriren.Entity
{
    public static class AttackDataResolver
    {
        public const int CircleRangeAttack = 0;
        public const int RectangleRangeAttack = 1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void RegisterHandler()
        {
            GlobalDataBus<AttackData>.OnDataReceive += InstantiateRangeVisualizer;
        }

        private static void InstantiateRangeVisualizer(AttackData data)
        {
            // Needs a holder in a loaded scene at the moment the data arrives.
            Object.FindFirstObjectByType<BaseAttackRangeVisualizerSetHolder>().AttackRangeVisualizerSet.Spawn(data);
        }
    }
}
