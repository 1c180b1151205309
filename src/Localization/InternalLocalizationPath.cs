namespace Obriren.Localization
{
    /// <summary>
    /// Holds only the path string, so a path kept across a language change reads the texts of the
    /// language loaded last.
    /// </summary>
    internal class InternalLocalizationPath : ILocalizationPath
    {
        private readonly LocalizationLoader _loader;
        private readonly string _path;

        public InternalLocalizationPath(LocalizationLoader loader, string path)
        {
            this._loader = loader;
            this._path = path;
        }

        public ILocalizationPath Get(string key)
        {
            return new InternalLocalizationPath(this._loader, $"{this._path}/{key}");
        }

        public ILocalizationRenderer Renderer => this._loader.GetRenderer(this._path);
    }
}
