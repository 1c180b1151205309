namespace Obriren.Entity.Player.Networks
{
    /// <summary>
    /// What a command asks an entity to do.
    /// </summary>
    public enum CommandType
    {
        Move,
    }
}
