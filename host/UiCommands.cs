// The host's UI and input commands (click, type, select, slide, toggle, press, release, tap, mouse)
// and the UI part of "show": they act as the user at the mouse and keyboard, through the EventSystems
// and Input System stand-ins, on the active object of the given name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Obriren.Host
{
    internal static class UiCommands
    {
        /// <summary>
        /// Each handler gets the split command line, with the command name at a[0] and its
        /// arguments after it. Numbers are parsed with the invariant culture, so "0.5" reads the
        /// same under any locale, and a malformed number throws out of the handler. A missing
        /// argument throws the same way, as an index error.
        /// </summary>
        public static void Register(Dictionary<string, Action<string[], TextWriter>> handlers)
        {
            // All the words after the command are joined back together, so a click can name an
            // object whose name has spaces in it.
            handlers["click"] = (a, o) => Click(string.Join(" ", a.Skip(1)), o);
            // When the text is omitted, an empty string is typed, which clears the field.
            handlers["type"] = (a, o) => Type(a[1], a.Length > 2 ? a[2] : "", o);
            handlers["select"] = (a, o) => Select(a[1], int.Parse(a[2], CultureInfo.InvariantCulture), o);
            handlers["slide"] = (a, o) => Slide(a[1], float.Parse(a[2], CultureInfo.InvariantCulture), o);
            handlers["toggle"] = (a, o) => SetToggle(a[1], a[2], o);
            handlers["press"] = (a, o) => InputHost.Press(a[1]);
            handlers["release"] = (a, o) => InputHost.Release(a[1]);
            // The key is held across one engine step so that frame sees it pressed, and it is
            // released after that step.
            handlers["tap"] = (a, o) =>
            {
                InputHost.Press(a[1]);
                Engine.Step();
                InputHost.Release(a[1]);
            };
            handlers["mouse"] = (a, o) => InputHost.MoveMouse(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture));
        }

        /// <summary>The active object of that name with a T (any object for GameObject), on the top-most canvas.</summary>
        private static T Find<T>(string name) where T : class
        {
            // For GameObject the match itself is returned; otherwise it is the component of type T
            // on it, and objects without one drop out.
            var found = Engine.AllGameObjects()
                .Where(g => g.activeInHierarchy && g.name == name)
                .Select(g => typeof(T) == typeof(GameObject) ? g as T : g.GetComponent<T>())
                .Where(x => x != null)
                .ToList();
            // OrderBy is stable, so LastOrDefault takes the highest canvas order, and among ties
            // the match that came last in AllGameObjects. For example, two "Back" buttons on
            // canvases of order 0 and 10 give the one on 10. With no match the result is null.
            return found.OrderBy(x => SortOrder((x as Component)?.gameObject ?? x as GameObject)).LastOrDefault();
        }

        private static int SortOrder(GameObject go)
        {
            var canvas = go.GetComponentInParent<Canvas>();
            // An object under no canvas ranks below any canvas, so a match on a canvas always wins
            // over it.
            return canvas == null ? int.MinValue : canvas.sortingOrder;
        }

        /// <summary>
        /// Walks from the object up to the root, checking each enabled CanvasGroup on the way. With
        /// no group at all the object takes raycasts.
        /// </summary>
        private static bool TakesRaycasts(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>().Where(g => g.enabled))
                {
                    // One enabled group that blocks no raycasts is enough to shut out pointer
                    // events.
                    if (!g.blocksRaycasts) return false;
                    // A group that ignores its parents ends the walk, so groups higher up are not
                    // checked.
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        /// <summary>A left click as the input module sends it: deselect elsewhere, pointer down, up, click.</summary>
        private static void Click(string name, TextWriter o)
        {
            var go = Find<GameObject>(name);
            if (go == null)
            {
                // When no scene object has the name, the name is passed to GuiHost.Press, and the
                // message is written only when that also returns false.
                if (!GuiHost.Press(name)) o.WriteLine($"click: no active object '{name}'");
                return;
            }
            var clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            // The object needs a click or pointer-down handler on itself or a parent. Either one
            // alone is enough.
            if (clickTarget == null && ExecuteEvents.GetEventHandler<IPointerDownHandler>(go) == null)
            {
                o.WriteLine($"click: '{name}' takes no clicks");
                return;
            }
            if (!TakesRaycasts(go))
            {
                o.WriteLine($"click: '{name}' takes no pointer events (a CanvasGroup does not block raycasts)");
                return;
            }
            var es = EventSystem.current;
            var data = new PointerEventData(es)
            {
                button = PointerEventData.InputButton.Left,
                position = Mouse.current.position.ReadValue(),
                pressPosition = Mouse.current.position.ReadValue(),
                clickCount = 1,
                clickTime = Time.unscaledTime,
                eligibleForClick = true,
                rawPointerPress = go,
                pointerEnter = go,
            };
            // Clicking something other than the current selection clears the selection first, as a
            // click elsewhere does. Clicking the selected object keeps it selected.
            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);
            // ExecuteHierarchy returns the object that handled pointer-down. When nothing handled
            // it, the click target gets the pointer-up instead.
            var pressed = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler) ?? clickTarget;
            data.pointerPress = pressed;
            data.pointerClick = clickTarget;
            ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
            // The click is skipped when the down or up handlers have deactivated its target.
            if (clickTarget != null && clickTarget.activeInHierarchy) ExecuteEvents.Execute(clickTarget, data, ExecuteEvents.pointerClickHandler);
        }

        private static bool Usable(Selectable s, string verb, string name, TextWriter o)
        {
            // The noun in the message follows the verb, and any verb not listed gets "toggle".
            if (s == null) { o.WriteLine($"{verb}: no active {(verb == "type" ? "input field" : verb == "select" ? "dropdown" : verb == "slide" ? "slider" : "toggle")} '{name}'"); return false; }
            if (!s.IsInteractable()) { o.WriteLine($"{verb}: '{name}' is not interactable"); return false; }
            return true;
        }

        /// <summary>Focus, type the text, press Enter: onValueChanged, onSubmit, onEndEdit.</summary>
        private static void Type(string name, string text, TextWriter o)
        {
            var field = Find<TMP_InputField>(name);
            if (!Usable(field, "type", name, o)) return;
            // Setting the text raises onValueChanged. The two calls after it then stand in for the
            // Enter press, in the order the field would raise them.
            field.Select();
            field.text = text;
            field.onSubmit.Invoke(field.text);
            field.onEndEdit.Invoke(field.text);
        }

        private static void Select(string name, int index, TextWriter o)
        {
            var tmp = Find<TMP_Dropdown>(name);
            // A TMP dropdown is preferred, and a legacy Dropdown is looked up only when no TMP one
            // has the name.
            var legacy = tmp == null ? Find<Dropdown>(name) : null;
            // The cast to Selectable lets ?? pick between the two dropdown types.
            if (!Usable((Selectable)tmp ?? legacy, "select", name, o)) return;
            int count = tmp != null ? tmp.options.Count : legacy.options.Count;
            // Indices are zero-based: with 3 options, 0 to 2 are accepted and 3 prints "has 3
            // options (0..2)".
            if (index < 0 || index >= count)
            {
                o.WriteLine($"select: '{name}' has {count} options (0..{count - 1})");
                return;
            }
            if (tmp != null) tmp.value = index; else legacy.value = index;
        }

        private static void Slide(string name, float value, TextWriter o)
        {
            var slider = Find<Slider>(name);
            if (Usable(slider, "slide", name, o)) slider.value = value;
        }

        private static void SetToggle(string name, string state, TextWriter o)
        {
            // The state is parsed before the lookup, so a bad state throws even when no toggle has
            // the name. Input is trimmed and lowercased, so " ON " counts as on.
            bool on = state.Trim().ToLowerInvariant() switch
            {
                "on" or "true" or "1" => true,
                "off" or "false" or "0" => false,
                _ => throw new FormatException($"'{state}' is not on or off"),
            };
            var toggle = Find<Toggle>(name);
            if (Usable(toggle, "toggle", name, o)) toggle.isOn = on;
        }

        /// <summary>The active screen-space UI, canvas by canvas (top-most last), and the sounds playing.</summary>
        public static void Show(TextWriter o)
        {
            // Only root canvases that are not world-space are listed. Ascending sort order puts
            // the top-most canvas last.
            var canvases = Engine.FindObjects<Canvas>(false)
                .Where(c => c.isRootCanvas && c.renderMode != RenderMode.WorldSpace)
                .OrderBy(c => c.sortingOrder).ToList();
            if (canvases.Count > 0) o.WriteLine("-- ui");
            foreach (var canvas in canvases)
            {
                o.WriteLine($"canvas {canvas.name} (order {canvas.sortingOrder})");
                foreach (var c in canvas.GetComponentsInChildren<Component>())
                {
                    var line = Describe(c);
                    // Components that Describe returns null for are left out of the listing.
                    if (line != null) o.WriteLine("  " + line);
                }
            }
            var playing = SoundDevice.Playing.ToList();
            if (playing.Count > 0) o.WriteLine($"-- playing: {string.Join(", ", playing)}");
        }

        /// <summary>
        /// Returns one line for a UI component, or null for one not worth showing. Disabled
        /// behaviours always return null.
        /// </summary>
        private static string Describe(Component c)
        {
            if (c is Behaviour b && !b.enabled) return null;
            // Up to three decimals, with trailing zeros dropped: 1.23456 prints as "1.235" and 0.5
            // as "0.5".
            static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            // Newlines are escaped so that every entry stays on one output line.
            static string Q(string s) => "'" + (s ?? "").Replace("\n", "\\n") + "'";
            string state(Selectable s) => s.IsInteractable() ? "" : " [not interactable]";
            switch (c)
            {
                case TMP_InputField f: return $"input {f.name}: {Q(f.text)}{state(f)}";
                case TMP_Text t: return $"text {t.name}: {Q(t.text)}";
                case Button btn: return $"button {btn.name} [{(btn.IsInteractable() ? "interactable" : "not interactable")}]";
                case Toggle tg: return $"toggle {tg.name}: {(tg.isOn ? "on" : "off")}{state(tg)}";
                case Slider s: return $"slider {s.name}: {F(s.value)} ({F(s.minValue)}..{F(s.maxValue)}){state(s)}";
                // With no options, empty text is shown instead of indexing into the empty list.
                case TMP_Dropdown d: return $"dropdown {d.name}: {d.value} {Q(d.options.Count > 0 ? d.options[d.value].text : "")} of {d.options.Count}{state(d)}";
                case Dropdown d: return $"dropdown {d.name}: {d.value} {Q(d.options.Count > 0 ? d.options[d.value].text : "")} of {d.options.Count}{state(d)}";
                // A filled image, or any image below full fill, is reported as a fill before the
                // sprite case gets to it.
                case Image i when i.type == Image.Type.Filled || i.fillAmount < 1f: return $"fill {i.name}: {F(i.fillAmount)}";
                case Image i when i.sprite != null: return $"image {i.name}: {i.sprite.name}";
                case UnityEngine.Video.VideoPlayer v when v.clip != null: return $"video {v.name}: {v.clip.name}{(v.isPlaying ? " (playing)" : "")}";
                default: return null;
            }
        }
    }
}
