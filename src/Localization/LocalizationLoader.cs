using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace Obriren.Localization
{
    // Tables: every name in _tables is a folder under Resources holding one JSON TextAsset a
    // language, "<table>/<Language>" (e.g. Resources/Localization/CN.json). A table is nested JSON
    // objects whose leaves are the texts, so the path "ui/room/start/text" is
    // {"ui":{"room":{"start":{"text":"..."}}}}; keys are matched exactly (case counts). Load reads
    // every listed table and merges their paths (a later table overrides an earlier one's equal
    // path), so a part with its own texts (items) adds its table to the list of its loader.
    /// <summary>
    /// Loads the texts of one language and hands out paths into them. Renderers handed out stay
    /// valid: a later Load gives them the new language's text.
    /// </summary>
    public class LocalizationLoader : MonoBehaviour
    {
        [SerializeField] private List<string> _tables = new List<string> { "Localization" };

        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();
        private readonly Dictionary<string, InternalLocalizationRenderer> _renderers =
            new Dictionary<string, InternalLocalizationRenderer>();

        private bool _loaded;

        /// <summary>
        /// Raised synchronously at the end of every Load; first is true only for this loader's
        /// first Load.
        /// </summary>
        public event Action<bool, Language> OnLanguageChanged;

        public void Load(Language language)
        {
            _texts.Clear();

            foreach (var table in _tables)
            {
                var asset = Resources.Load<TextAsset>($"{table}/{language}");
                using (var document = JsonDocument.Parse(asset.text))
                {
                    AddTexts(document.RootElement, null);
                }
            }

            // Renderers already handed out (item names, for example) switch to the new language.
            foreach (var pair in _renderers)
            {
                if (_texts.TryGetValue(pair.Key, out var text))
                {
                    pair.Value.Text = text;
                }
            }

            var first = !_loaded;
            _loaded = true;
            OnLanguageChanged?.Invoke(first, language);
        }

        public ILocalizationPath Get(string path)
        {
            return new InternalLocalizationPath(this, path);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the loaded tables have no text at the path (also before
        /// the first Load).
        /// </summary>
        internal ILocalizationRenderer GetRenderer(string path)
        {
            if (!_texts.TryGetValue(path, out var text))
            {
                throw new KeyNotFoundException($"No localization text at \"{path}\".");
            }

            if (!_renderers.TryGetValue(path, out var renderer))
            {
                renderer = new InternalLocalizationRenderer(text);
                _renderers.Add(path, renderer);
            }

            return renderer;
        }

        private void AddTexts(JsonElement element, string path)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                _texts[path] = element.GetString();
                return;
            }

            foreach (var property in element.EnumerateObject())
            {
                AddTexts(property.Value, path == null ? property.Name : $"{path}/{property.Name}");
            }
        }
    }
}
