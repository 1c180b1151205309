// Stand-in for Unity's Debug: logs to stdout, warnings too, errors and exceptions to stderr.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Every log line also reaches these listeners (tests read them).</summary>
        public static event Action<LogType, string> LogReceived;

        /// <summary>
        /// This is always true here, while Unity gives false in non-development player builds.
        /// </summary>
        public static bool isDebugBuild => true;

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            LogReceived?.Invoke(type, text);
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Console.Error.WriteLine(text);
            else Console.Out.WriteLine(type == LogType.Warning ? "[warning] " + text : text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Write(LogType.Assert, message);

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }

        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }

        /// <summary>
        /// DrawLine, DrawRay and Break do nothing here, whereas in Unity they draw in the Scene
        /// view and pause the Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}
