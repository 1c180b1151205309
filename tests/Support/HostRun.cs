using System;
using System.IO;
using System.Reflection;
using Obriren.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obriren.Tests.Support
{
    /// <summary>
    /// One run of the host on a fresh engine (a Scene: its own PlayerPrefs folder, Debug logs
    /// collected); commands as typed, their output collected.
    /// </summary>
    public sealed class HostRun : Scene
    {
        public GameHost Host { get; } = new GameHost();
        public StringWriter Output { get; } = new StringWriter();

        private HostRun()
        {
        }

        /// <summary>Starts the host on a scene; prepare runs first, e.g. to save PlayerPrefs.</summary>
        public static HostRun Start(string scene, Action prepare = null)
        {
            var run = new HostRun();
            prepare?.Invoke();
            Assert.True(run.Host.Start(scene), $"scene {scene} not built");
            return run;
        }

        /// <summary>
        /// The host's "game" scene as a fresh application run: StartScene.HasRunOnce (static) reset,
        /// Nickname and Locale saved where given.
        /// </summary>
        public static HostRun StartGame(string nickname = "Hero", int? locale = null)
        {
            typeof(StartScene).GetField("HasRunOnce", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            return Start("game", () =>
            {
                if (nickname != null) PlayerPrefs.SetString("Nickname", nickname);
                if (locale != null) PlayerPrefs.SetInt("Locale", locale.Value);
            });
        }

        /// <summary>Logo and intro are over (7 s), any key opens the menu.</summary>
        public void ToMenu() => Do("wait 7", "tap enter", "wait 1");

        /// <summary>Runs typed commands; returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            var sb = new StringWriter();
            foreach (var c in commands) Host.Execute(c, sb);
            Output.Write(sb.ToString());
            return sb.ToString();
        }

        public string Show() => Do("show");
    }
}
