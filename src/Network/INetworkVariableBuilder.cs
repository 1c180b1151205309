namespace Obriren.Network
{
    /// <summary>
    /// The builder that NetworkVariableBuilder.Create hands out; nothing calls a member of it yet.
    /// </summary>
    public interface INetworkVariableBuilder<T>
    {
    }
}
