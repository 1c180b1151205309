/*
 * Abstract component that exposes a visualizer set so it can be found in the scene by type.
 */
using UnityEngine;

namespace Obriren.Entity
{
    public abstract class BaseAttackRangeVisualizerSetHolder : MonoBehaviour
    {
        public abstract AttackRangeVisualizerSet AttackRangeVisualizerSet { get; }
    }
}
