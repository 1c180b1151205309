// The start: boots the stand-in engine, builds the scene it is asked for, runs frames and takes
// the typed commands of DESIGN.md from standard input, one a line, until "quit" or end of input.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace Obriren.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = args.Length > 0 ? args[0] : "game";
            // `--scene SampleScene [--character PinkPlayer]`: the game scene at once, the menus skipped.
            int option = Array.IndexOf(args, "--scene");
            if (option >= 0 && option + 1 < args.Length) scene = args[option + 1];
            option = Array.IndexOf(args, "--character");
            if (option >= 0 && option + 1 < args.Length) GameSceneBuilder.StartCharacter = Enum.Parse<Character>(args[option + 1], true);
            var host = new GameHost();
            if (!host.Start(scene))
            {
                Console.Error.WriteLine($"unknown scene '{scene}'; scenes: {string.Join(", ", Scenes.Names)}");
                return 2;
            }
            host.RunCommands(Console.In, Console.Out);
            host.Quit();
            return 0;
        }
    }

    /// <summary>The engine's part: boot, scene, frames and commands; tests drive it the same way.</summary>
    public sealed class GameHost
    {
        private readonly Commands _commands;

        public GameHost()
        {
            _commands = new Commands(this);
        }

        public bool Start(string scene)
        {
            Engine.Boot(typeof(Obriren.GlobalDataBus<int>).Assembly, typeof(UnityEngine.Object).Assembly);
            Scenes.RegisterAll();
            if (!Engine.HasScene(scene)) return false;
            if (scene == GameSceneBuilder.SceneName) GameSceneBuilder.StartDirect();
            else Engine.LoadScene(scene);
            Engine.Step();
            return true;
        }

        /// <summary>Runs one command line; returns false on "quit".</summary>
        public bool Execute(string line, TextWriter output) => _commands.Execute(line, output);

        public void RunCommands(TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!Execute(line, output) || UnityEngine.Application.QuitRequested) break;
            }
        }

        public void Quit() => Engine.Quit();
    }
}
