// Stand-in for the sound output behind FMOD: records what plays, stops and at what volume, prints
// each change as a "[sound] ..." line on stdout. A released one-shot ends at the end of its frame
// (the stand-in knows no event lengths); an unreleased instance plays until stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FMOD;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.StandIn;

namespace FMODUnity
{
    public static class SoundDevice
    {
        internal sealed class Instance
        {
            public int Id;
            public string Path;
            public bool Playing;
            public bool Released;
            public float Volume = 1f;
            public VECTOR Position;
            public Transform Attached;
            public readonly Dictionary<string, float> Parameters = new();
        }

        private static readonly List<string> _log = new();
        private static readonly Dictionary<int, Instance> _instances = new();
        private static readonly Dictionary<string, float> _vcas = new();
        private static int _nextId = 1;

        static SoundDevice()
        {
            Engine.EndOfFrame += EndOfFrame;
            Engine.Resetting += Reset;
        }

        /// <summary>Every line printed so far ("play event:/BGM/MainTitleOST", "stop ...", "volume vca:/VCA_BGM 0.5").</summary>
        public static IReadOnlyList<string> Log => _log;
        /// <summary>The event paths playing now.</summary>
        public static IEnumerable<string> Playing => _instances.Values.Where(i => i.Playing).Select(i => i.Path).ToList();
        /// <summary>A VCA's volume (1 until set).</summary>
        public static float VcaVolume(string path) => _vcas.TryGetValue(path, out var v) ? v : 1f;

        internal static Instance Find(int handle) => _instances.TryGetValue(handle, out var i) ? i : null;

        internal static int Create(string path)
        {
            var i = new Instance { Id = _nextId++, Path = path ?? "" };
            _instances[i.Id] = i;
            return i.Id;
        }

        internal static void Start(Instance i)
        {
            i.Playing = true;
            Write($"play {i.Path}");
        }

        internal static void Stop(Instance i, STOP_MODE mode)
        {
            if (!i.Playing) return;
            // A fade-out stop ends playback at once here, so getPlaybackState gives STOPPED at
            // once; FMOD reports STOPPING while a fade-out runs.
            i.Playing = false;
            Write(mode == STOP_MODE.IMMEDIATE ? $"stop {i.Path}" : $"stop {i.Path} (fade out)");
            if (i.Released) _instances.Remove(i.Id);
        }

        internal static void Release(Instance i)
        {
            i.Released = true;
            // A stopped instance is dropped at once here, so isValid turns false immediately; FMOD
            // destroys a released, stopped instance at its next Studio update.
            if (!i.Playing) _instances.Remove(i.Id);
        }

        internal static void SetVolume(Instance i, float volume)
        {
            if (i.Volume == volume) return;
            i.Volume = volume;
            Write($"volume {i.Path} {F(volume)}");
        }

        internal static void SetParameter(Instance i, string name, float value)
        {
            if (i.Parameters.TryGetValue(name, out var old) && old == value) return;
            i.Parameters[name] = value;
            Write($"parameter {i.Path} {name}={F(value)}");
        }

        internal static void SetVcaVolume(string path, float volume)
        {
            if (VcaVolume(path) == volume && _vcas.ContainsKey(path)) return;
            _vcas[path] = volume;
            Write($"volume {path} {F(volume)}");
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static void Write(string line)
        {
            _log.Add(line);
            Console.Out.WriteLine("[sound] " + line);
        }

        private static void EndOfFrame()
        {
            foreach (var i in _instances.Values.ToList())
            {
                if (i.Attached != null && i.Playing) i.Position = i.Attached.position.ToFMODVector();
                if (i.Released && i.Playing)
                {
                    i.Playing = false;
                    _instances.Remove(i.Id);
                }
            }
        }

        private static void Reset()
        {
            _log.Clear();
            _instances.Clear();
            _vcas.Clear();
        }
    }
}
