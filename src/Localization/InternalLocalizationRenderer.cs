namespace Obriren.Localization
{
    internal class InternalLocalizationRenderer : ILocalizationRenderer
    {
        private string _text;

        public InternalLocalizationRenderer(string text)
        {
            this._text = text;
        }

        /// <summary>
        /// Write-only; replaces the format template that later Render calls use.
        /// </summary>
        public string Text
        {
            set
            {
                this._text = value;
            }
        }

        /// <summary>
        /// Treats the text as a composite format string, so "Hi {0}" with "Ann" yields "Hi Ann"; a
        /// placeholder index beyond args throws FormatException.
        /// </summary>
        public string Render(params object[] args)
        {
            return string.Format(this._text, args);
        }
    }
}
