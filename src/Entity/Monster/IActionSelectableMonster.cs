using UnityEngine;

namespace Obriren.Entity.Monster
{
    /// <summary>
    /// A monster that picks its attacks through a selector, which may change its Phase.
    /// </summary>
    public interface IActionSelectableMonster<TMonster> : IMonster where TMonster : MonoBehaviour, IMonster
    {
    }
}
