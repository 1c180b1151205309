// The host's scene builders: scenes are not written as files, so each builds its objects with the
// project's real classes and assets. One builder a scene, each in its own file.
using UnityEngine.StandIn;

namespace Obriren.Host
{
    public static class Scenes
    {
        public static readonly string[] Names = { "game", "network-sample", "localization-sample", "hud-sample" };

        public static void RegisterAll()
        {
            Engine.RegisterScene("game", StartSceneBuilder.Build);
            // The game's own name for its start scene (it loads "Start" to go back to the menu).
            Engine.RegisterScene("Start", StartSceneBuilder.Build);
            Engine.RegisterScene("network-sample", NetworkSampleBuilder.Build);
            Engine.RegisterScene("localization-sample", LocalizationSampleBuilder.Build);
            Engine.RegisterScene("hud-sample", HudSampleBuilder.Build);
            Engine.RegisterScene("SampleScene", GameSceneBuilder.Build);
        }
    }
}
