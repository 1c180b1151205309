/*
 * Base component for VFX visualizers that makes subclasses implement OnEnable and OnDisable.
 */
using UnityEngine;

namespace Obriren.Entity
{
    public abstract class BaseVfxEffectVisualizer : MonoBehaviour, IVfxEffectVisualizer
    {
        public abstract void OnEnable();

        public abstract void OnDisable();
    }
}
