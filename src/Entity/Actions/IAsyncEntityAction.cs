namespace Obriren.Entity.Actions
{
    /// <summary>
    /// An action whose work runs over several frames after TryExecute starts it.
    /// </summary>
    public interface IAsyncEntityAction : IEntityAction
    {
    }
}
