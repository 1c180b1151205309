// Stand-in for Unity's Object.Instantiate: clones a whole hierarchy (new component instances,
// serialized fields copied, references into the clone re-pointed at the clones).
using System;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            throw new NotImplementedException("Instantiate");
        }
    }
}
