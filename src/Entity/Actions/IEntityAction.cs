namespace Obriren.Entity.Actions
{
    /// <summary>
    /// A named action of an entity, found by its name in the entity's action manager.
    /// </summary>
    public interface IEntityAction
    {
        string Name { get; }

        bool Enabled { get; }

        void Enable();

        void Disable();

        /// <summary>
        /// Starts the action; false when it did not run.
        /// </summary>
        bool TryExecute();
    }
}
