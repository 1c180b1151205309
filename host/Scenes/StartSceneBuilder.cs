namespace Obriren.Host
{
    /// <summary>The game's Start scene (the scene the game starts in).</summary>
    public static class StartSceneBuilder
    {
        public static void Build()
        {
        }
    }
}
