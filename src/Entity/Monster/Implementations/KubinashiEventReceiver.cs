/*
 * Empty component with no members, limited to one instance per GameObject.
 */
using UnityEngine;

namespace Obriren.Entity.Monster.Implementations
{
    [DisallowMultipleComponent]
    public class KubinashiEventReceiver : MonoBehaviour
    {
    }
}
