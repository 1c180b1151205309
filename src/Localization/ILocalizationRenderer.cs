namespace Obriren.Localization
{
    /// <summary>
    /// The text at one localization path, rendered with its arguments ({0}, {1} ...).
    /// </summary>
    public interface ILocalizationRenderer
    {
        string Render(params object[] args);
    }
}
