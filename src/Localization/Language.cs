namespace Obriren.Localization
{
    /// <summary>
    /// Languages that have a table. The declaration order is the order of the language dropdowns
    /// and the index stored under the "Locale" PlayerPrefs key, so new values go at the end.
    /// </summary>
    public enum Language : byte
    {
        KR,
        EN,
        CN,
    }
}
