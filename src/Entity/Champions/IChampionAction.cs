using Obriren.Entity.Actions;

namespace Obriren.Entity.Champions
{
    /// <summary>
    /// A champion's action: a higher priority replaces a lower one waiting in the
    /// <see cref="ChampionActionQueue"/>; the champions drop a request for an action that is not
    /// ready (cooling down).
    /// </summary>
    public interface IChampionAction : IEntityAction
    {
        int Priority { get; }

        bool IsReady { get; }
    }
}
