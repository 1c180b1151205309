using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Obriren.Localization;
using UnityEngine;

namespace Obriren.Items {
    // Tables (plain JSON TextAssets under Resources):
    // - "Items/tags": {"tags":[{"id":"4","description":"tags/heal-item/description"}, ...]}: every
    //   tag with the localization path of its description.
    // - "Items/items": {"items":[{"id":"1","name":"items/health-potion/name",
    //   "icon":"Items/Icons/health-potion","specs":[{"tag":"2"},{"tag":"4","arguments":["30"]}],
    //   "hidden":["2"]}, ...]}: ids are numbers that fit a ushort and are never 0 (0 marks an empty
    //   slot in the synced id lists); "arguments" and "hidden" may be left out.
    // Names and descriptions are paths into this object's own LocalizationLoader (its table:
    // Items/Localization/<Language>.json); the renderers follow later language changes.
    /// <summary>
    /// The item table. It is read when the LocalizationLoader on the same object loads its first
    /// language; AwaitInitialization completes from then on.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ItemLoader : MonoBehaviour, IEnumerable<Item> {
        private const string ItemTablePath = "Items/items";
        private const string TagTablePath = "Items/tags";

        private readonly List<Item> _items = new List<Item>();
        private readonly Dictionary<string, Item> _itemsById = new Dictionary<string, Item>();
        private readonly List<AwaitableCompletionSource> _initializationSources = new List<AwaitableCompletionSource>();
        private LocalizationLoader _localizationLoader;
        private bool _initialized;

        public LocalizationLoader LocalizationLoader => _localizationLoader;

        /// <summary>
        /// Throws KeyNotFoundException for an id the table does not have (also before the
        /// initialization).
        /// </summary>
        public Item this[string id] => _itemsById[id];

        private void Awake() {
            _localizationLoader = GetComponent<LocalizationLoader>();
            _localizationLoader.OnLanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Completes once the table is read; awaitable in async code and yieldable in a coroutine.
        /// </summary>
        public Awaitable AwaitInitialization() {
            // One source a caller, so no Awaitable is awaited twice.
            var source = new AwaitableCompletionSource();
            if (_initialized) {
                source.SetResult();
            }
            else {
                _initializationSources.Add(source);
            }
            return source.Awaitable;
        }

        public IEnumerator<Item> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void OnLanguageChanged(bool first, Language language) {
            if (!first) {
                return;
            }

            ReadTables();
            _initialized = true;
            foreach (var source in _initializationSources) {
                source.SetResult();
            }
            _initializationSources.Clear();
        }

        private void ReadTables() {
            var tags = new Dictionary<string, ItemTag>();
            using (var document = ReadTable(TagTablePath)) {
                foreach (var entry in document.RootElement.GetProperty("tags").EnumerateArray()) {
                    var id = entry.GetProperty("id").GetString();
                    tags.Add(id, new ItemTag(id, _localizationLoader.Get(entry.GetProperty("description").GetString()).Renderer));
                }
            }

            using (var document = ReadTable(ItemTablePath)) {
                foreach (var entry in document.RootElement.GetProperty("items").EnumerateArray()) {
                    var id = entry.GetProperty("id").GetString();
                    var specs = entry.GetProperty("specs").EnumerateArray()
                        .Select(spec => new ItemTagSpec(tags[spec.GetProperty("tag").GetString()], ReadStrings(spec, "arguments")))
                        .ToArray();
                    var item = new Item(
                        id,
                        _localizationLoader.Get(entry.GetProperty("name").GetString()).Renderer,
                        specs,
                        ReadStrings(entry, "hidden"),
                        entry.GetProperty("icon").GetString());
                    _itemsById.Add(id, item);
                    _items.Add(item);
                }
            }
        }

        private static JsonDocument ReadTable(string path) => JsonDocument.Parse(Resources.Load<TextAsset>(path).text);

        private static string[] ReadStrings(JsonElement element, string propertyName) {
            if (!element.TryGetProperty(propertyName, out var array)) {
                return Array.Empty<string>();
            }
            return array.EnumerateArray().Select(value => value.GetString()).ToArray();
        }
    }
}
