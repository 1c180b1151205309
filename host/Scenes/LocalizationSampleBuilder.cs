namespace Obriren.Host
{
    /// <summary>The localization sample scene (003).</summary>
    public static class LocalizationSampleBuilder
    {
        public static void Build()
        {
        }
    }
}
