using Obriren.Entity.Actions;

namespace Obriren.Entity.Summon
{
    /// <summary>
    /// A summon action that runs until it finishes or is replaced. Prepare starts it and Finish
    /// stops it; SafeUpdateAction replaces a running action only with one of equal or higher
    /// priority.
    /// </summary>
    public interface ISummonAction : IEntityAction
    {
        int Priority { get; }

        bool IsFinished { get; }

        void Prepare();

        void Finish();
    }
}
