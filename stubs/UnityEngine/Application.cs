// Stand-in for Unity's Application, Screen and QualitySettings: quitting (a flag the host reads, plus
// Unity's quit events), frame-rate and v-sync settings, and a window whose size and full-screen mode
// are kept in PlayerPrefs under Unity's own "Screenmanager" keys.
using System;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Application
    {
        static Application() { Engine.Resetting += () => { QuitRequested = false; targetFrameRate = -1; }; }

        /// <summary>Set by Quit(): the host ends its loop when it sees it.</summary>
        public static bool QuitRequested { get; private set; }

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Obriren";
        public static string companyName => "Obriren";
        public static string version => "1.0";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath
        {
            get
            {
                var dir = Path.Combine(PlayerPrefs.Folder, "data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Asks to quit: wantsToQuit may refuse; then OnApplicationQuit, quitting, and the flag the host reads.</summary>
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            QuitRequested = true;
            Debug.Log($"[Application] Quit({exitCode})");
            Engine.Quit();
            quitting?.Invoke();
        }

        public static void OpenURL(string url) => Debug.Log($"[Application] OpenURL {url}");
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        private const string WidthKey = "Screenmanager Resolution Width";
        private const string HeightKey = "Screenmanager Resolution Height";
        private const string ModeKey = "Screenmanager Fullscreen mode";
        private static readonly Resolution[] Modes =
            new[] { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) }
                .Select(m => new Resolution { width = m.Item1, height = m.Item2, refreshRate = 60 }).ToArray();

        public static int width => PlayerPrefs.GetInt(WidthKey, 1920);
        public static int height => PlayerPrefs.GetInt(HeightKey, 1080);
        public static float dpi => 96f;
        public static Resolution[] resolutions => (Resolution[])Modes.Clone();

        /// <summary>The display's mode: the window's size in full screen, the desktop (the largest mode) otherwise.</summary>
        public static Resolution currentResolution =>
            fullScreen ? new Resolution { width = width, height = height, refreshRate = 60 } : Modes[Modes.Length - 1];

        public static FullScreenMode fullScreenMode
        {
            get => (FullScreenMode)PlayerPrefs.GetInt(ModeKey, (int)FullScreenMode.FullScreenWindow);
            set => PlayerPrefs.SetInt(ModeKey, (int)value);
        }

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set { if (value != fullScreen) fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // Full screen keeps the current full-screen mode; a windowed one becomes a full-screen window.
            SetResolution(width, height, !fullscreen ? FullScreenMode.Windowed : fullScreen ? fullScreenMode : FullScreenMode.FullScreenWindow);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            PlayerPrefs.SetInt(WidthKey, Math.Max(1, width));
            PlayerPrefs.SetInt(HeightKey, Math.Max(1, height));
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        static QualitySettings() { Engine.Resetting += () => vSyncCount = 1; }

        /// <summary>0: no v-sync (targetFrameRate rules), 1..4: every n-th vertical blank.</summary>
        public static int vSyncCount { get; set; } = 1;
    }
}
