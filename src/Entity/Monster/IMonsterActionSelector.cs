using UnityEngine;

namespace Obriren.Entity.Monster
{
    /// <summary>
    /// Chooses the action a monster runs next, for example its next attack.
    /// </summary>
    public interface IMonsterActionSelector<TMonster> where TMonster : MonoBehaviour, IMonster
    {
        IMonsterAction GetNextAction(TMonster entity);
    }
}
