// Stand-in for Unity's immediate-mode GUI: OnGUI of every active enabled MonoBehaviour is called once
// a frame; the buttons it draws are listed for the host (GuiHost), which can press one by its label.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool Button(Rect position, string text) => GuiHost.Button(text);

        /// <summary>A using-block that closes what its constructor opened (layout only: nothing to close here).</summary>
        public abstract class Scope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) => GuiHost.Button(text);
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public class VerticalScope : GUI.Scope
        {
            public VerticalScope(params GUILayoutOption[] options) { }
            public VerticalScope(GUIStyle style, params GUILayoutOption[] options) { }
        }
    }

    public sealed class GUILayoutOption { }

    public class GUIStyle
    {
        public int fontSize { get; set; }
    }

    /// <summary>The host's side of the GUI: the button labels drawn in the last frame, and pressing one.</summary>
    public static class GuiHost
    {
        private static List<string> _drawn = new();
        private static List<string> _drawing = new();
        private static readonly List<string> _pending = new();

        public static IReadOnlyList<string> Buttons => _drawn;

        /// <summary>Clicks a button drawn in the last frame: its Button call returns true once in the next OnGUI pass.</summary>
        public static bool Press(string label)
        {
            if (!_drawn.Contains(label)) return false;
            _pending.Add(label);
            return true;
        }

        internal static bool Button(string label)
        {
            _drawing.Add(label);
            return _pending.Remove(label);
        }

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Engine.EndOfFrame += RunOnGui;
            Engine.Resetting += () => { _drawn = new(); _drawing = new(); _pending.Clear(); };
        }

        private static void RunOnGui()
        {
            _drawing = new List<string>();
            foreach (var mb in Engine.FindObjects<MonoBehaviour>(false).ToList())
            {
                if (!mb._started || !mb.isActiveAndEnabled) continue;
                var m = Engine.FindMethod(mb.GetType(), "OnGUI");
                if (m != null && m.GetParameters().Length == 0) Engine.InvokeLogged(mb, m, null);
            }
            _drawn = _drawing;
            _pending.Clear();
        }
    }
}
