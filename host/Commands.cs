// The host's typed commands (DESIGN.md): wait, click, type, select, slide, toggle, press, release,
// tap, mouse, show, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Obriren.Host
{
    public sealed class Commands
    {
        private readonly GameHost _host;
        private readonly Dictionary<string, Action<string[], TextWriter>> _handlers = new();

        public Commands(GameHost host)
        {
            _host = host;
            _handlers["wait"] = (a, o) => Engine.Run(ParseFloat(a, 1));
            _handlers["show"] = (a, o) => Show(o);
            UiCommands.Register(_handlers);
            RemoteCommands.Register(_handlers);
        }

        public bool Execute(string line, TextWriter output)
        {
            // At most three parts: verb, first argument, and the rest of the line kept whole, so a
            // last argument may contain spaces.
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with "#" count as handled, so reading goes on.
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            string verb = parts[0].ToLowerInvariant();
            // The only path that returns false; the caller stops on it.
            if (verb == "quit") return false;
            if (!_handlers.TryGetValue(verb, out var handler))
            {
                output.WriteLine($"unknown command '{verb}'");
                return true;
            }
            try
            {
                handler(parts, output);
                // A frame is stepped only after the handler returns; a failed command advances
                // nothing.
                Engine.Step();
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // Missing arguments (index errors) and bad numbers are reported here; other
                // exceptions propagate.
                output.WriteLine($"{verb}: {e.Message}");
            }
            return true;
        }

        private static float ParseFloat(string[] a, int index) => float.Parse(a[index], CultureInfo.InvariantCulture);

        private static void Show(TextWriter o)
        {
            o.WriteLine($"-- time {Time.time:0.00}s, scene '{Engine.CurrentSceneName}'");
            foreach (var go in Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.transform.parent == null))
            {
                o.WriteLine($"  {go.name}");
            }
            WorldShow.Show(o);
            UiCommands.Show(o);
        }
    }
}
