// Stand-in for Unity's Time: simulated time, 60 frames a simulated second, fixed 0.02 s steps.
namespace UnityEngine
{
    public static class Time
    {
        public const int FramesPerSecond = 60;
        private static bool _inFixed;
        private static float _time;
        private static float _unscaledTime;
        private static float _fixedTime;

        public static float timeScale { get; set; } = 1f;
        public static float time => _inFixed ? _fixedTime : _time;
        public static float unscaledTime => _unscaledTime;
        /// <summary>
        /// Moves only as frames run, by a fixed 1/60 each, unlike Unity's wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => _unscaledTime;
        public static double realtimeSinceStartupAsDouble => _unscaledTime;
        public static double timeAsDouble => time;
        public static float fixedTime => _fixedTime;
        public static float unscaledDeltaTime => 1f / FramesPerSecond;
        public static float deltaTime => _inFixed ? fixedDeltaTime : unscaledDeltaTime * timeScale;
        /// <summary>
        /// Not smoothed, unlike Unity.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        /// <summary>
        /// Never reset on scene load, unlike Unity.
        /// </summary>
        public static float timeSinceLevelLoad => _time;
        public static int frameCount { get; private set; }

        internal static void BeginFrame()
        {
            frameCount++;
            _unscaledTime += unscaledDeltaTime;
            _time += unscaledDeltaTime * timeScale;
        }

        internal static void BeginFixed() { _inFixed = true; _fixedTime += fixedDeltaTime * timeScale; }
        internal static void EndFixed() => _inFixed = false;

        internal static void Reset()
        {
            _time = _unscaledTime = _fixedTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            _inFixed = false;
        }
    }
}
