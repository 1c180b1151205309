namespace Obriren.Host
{
    /// <summary>The HUD sample scene (UI/Sample).</summary>
    public static class HudSampleBuilder
    {
        public static void Build()
        {
        }
    }
}
