/*
 * Carries a newly spawned champion to event handlers, with a shortcut telling whether it is the
 * local player's.
 */
using Obriren.Entity.Champions;


namespace Obriren.Entity.Champions.Events
{
    public sealed class ChampionSpawnEvent
    {
        #region Data Members


        private readonly BaseChampion _baseChampion;
        #endregion Data Members


        #region Constructor


        public ChampionSpawnEvent(BaseChampion baseChampion)
        {
            _baseChampion = baseChampion;
        }
        #endregion Constructor


        #region Accessors


        public BaseChampion BaseChampion => _baseChampion;
        /// <summary>
        /// Read live from the champion on each access, not stored at construction.
        /// </summary>
        public bool IsLocalPlayer => _baseChampion.IsLocalPlayer;
        #endregion Accessors
    }
}
