// Stand-in for the Input System's InputActionAsset and InputActionMap: read from a .inputactions
// file (Unity's JSON layout: maps with actions and bindings, 2D-vector / 1D-axis composites),
// actions found by name, "Map/Action" or id, maps enabled and disabled as a whole.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        private readonly List<InputActionMap> _maps = new();
        private string _json;

        public IReadOnlyList<InputActionMap> actionMaps => _maps;
        public bool enabled => _maps.Any(m => m.enabled);

        public InputAction this[string actionNameOrId] =>
            FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in '{name}'");

        /// <summary>Called by the Resources stand-in for a .inputactions file.</summary>
        public static Object FromStandInFile(string resourcePath, string text)
        {
            var asset = FromJson(text);
            int slash = resourcePath.LastIndexOf('/');
            asset.name = slash >= 0 ? resourcePath.Substring(slash + 1) : resourcePath;
            return asset;
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = new InputActionAsset { _json = json };
            var root = JObject.Parse(json);
            asset.name = (string)root["name"] ?? "";
            // Control schemes in the JSON are not read, and the asset has no controlSchemes.
            foreach (JObject m in root["maps"] ?? new JArray())
            {
                var map = new InputActionMap((string)m["name"], ParseId(m["id"])) { asset = asset };
                foreach (JObject a in m["actions"] ?? new JArray())
                {
                    var type = Enum.TryParse<InputActionType>((string)a["type"], true, out var t) ? t : InputActionType.Value;
                    map._actions.Add(new InputAction((string)a["name"], type, (string)a["expectedControlType"], ParseId(a["id"])) { actionMap = map });
                }
                InputBindingData composite = null;
                foreach (JObject b in m["bindings"] ?? new JArray())
                {
                    // A binding's interactions, processors and groups are not read and take no
                    // effect, unlike Unity, which applies them. The same holds for an action's own
                    // interactions and processors.
                    var binding = new InputBindingData { Path = (string)b["path"], Name = (string)b["name"] };
                    if ((bool?)b["isPartOfComposite"] == true)
                    {
                        composite?.Parts.Add(binding);
                        continue;
                    }
                    var action = map.FindAction((string)b["action"]);
                    if ((bool?)b["isComposite"] == true)
                    {
                        // "2DVector" or "2DVector(mode=2)"
                        var path = binding.Path ?? "";
                        int paren = path.IndexOf('(');
                        binding.CompositeType = paren >= 0 ? path.Substring(0, paren) : path;
                        var mode = System.Text.RegularExpressions.Regex.Match(path, @"mode\s*=\s*(\d)");
                        if (mode.Success) binding.Mode = int.Parse(mode.Groups[1].Value);
                        composite = binding;
                    }
                    else composite = null;
                    action?._bindings.Add(binding);
                }
                asset._maps.Add(map);
            }
            return asset;
        }

        private static Guid ParseId(JToken id) => Guid.TryParse((string)id, out var g) ? g : Guid.NewGuid();

        /// <summary>A separate copy with its own enabled state (PlayerInput duplicates a shared asset).</summary>
        internal InputActionAsset Duplicate()
        {
            var copy = FromJson(_json);
            copy.name = name;
            return copy;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)
                || (Guid.TryParse(nameOrId, out var g) && m.id == g));
            if (map == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return map;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null)
            {
                // A bare name in several maps: the enabled one, else the first (as Unity does).
                foreach (var m in _maps)
                {
                    var found = m.FindAction(actionNameOrId);
                    if (found != null && found.enabled) { action = found; break; }
                    action ??= found;
                }
            }
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return action;
        }

        public void Enable() { foreach (var m in _maps) m.Enable(); }
        public void Disable() { foreach (var m in _maps) m.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() => _maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InputActionMap : IEnumerable<InputAction>, IDisposable
    {
        internal readonly List<InputAction> _actions = new();

        public string name { get; }
        public Guid id { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => _actions;
        public bool enabled => _actions.Any(a => a.enabled);

        /// <summary>Every phase change of every action of the map (PlayerInput listens here).</summary>
        public event Action<InputAction.CallbackContext> actionTriggered;

        internal InputActionMap(string name, Guid id)
        {
            this.name = name;
            this.id = id;
        }

        public InputAction this[string actionNameOrId] =>
            FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in map '{name}'");

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var action = _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)
                || (Guid.TryParse(actionNameOrId, out var g) && a.id == g));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return action;
        }

        public void Enable() { foreach (var a in _actions.ToList()) a.Enable(); }
        public void Disable() { foreach (var a in _actions.ToList()) a.Disable(); }
        public void Dispose() => Disable();

        internal void RaiseTriggered(InputAction.CallbackContext ctx)
        {
            if (actionTriggered == null) return;
            foreach (Action<InputAction.CallbackContext> h in actionTriggered.GetInvocationList())
            {
                try { h(ctx); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public IEnumerator<InputAction> GetEnumerator() => _actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => asset != null ? $"{asset.name}:{name}" : name;
    }
}
