namespace Obriren.Localization
{
    /// <summary>
    /// A path into the localization tables ("ui/room"); Get goes one or more levels deeper
    /// ("exit-room/text") and Renderer gives the text found at the path.
    /// </summary>
    public interface ILocalizationPath
    {
        ILocalizationPath Get(string key);
        ILocalizationRenderer Renderer { get; }
    }
}
