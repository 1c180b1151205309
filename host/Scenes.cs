// The host's scene builders: scenes are not written as files, so each builds its objects with the
// project's real classes and assets.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace Obriren.Host
{
    public static class Scenes
    {
        public static readonly string[] Names = { "game", "network-sample", "localization-sample", "hud-sample" };

        public static void RegisterAll()
        {
            Engine.RegisterScene("game", BuildGame);
            Engine.RegisterScene("network-sample", BuildNetworkSample);
            Engine.RegisterScene("localization-sample", BuildLocalizationSample);
            Engine.RegisterScene("hud-sample", BuildHudSample);
        }

        /// <summary>The game's Start scene.</summary>
        private static void BuildGame() { }

        private static void BuildNetworkSample() { }

        private static void BuildLocalizationSample() { }

        private static void BuildHudSample() { }
    }
}
