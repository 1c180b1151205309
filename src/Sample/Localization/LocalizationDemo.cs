/*
 * Runs a sample UI where a dropdown picks the language and two buttons step a counter, all showing
 * localized texts. Awake attaches the loader's language-changed handler, then fills the dropdown
 * and loads the serialized language. The first load event resolves the "ui/sample" base path and
 * wires the controls. Every load event re-renders the labels and the counter text from the shared
 * ValueState.
 */
using System;
using System.Linq;
using Obriren.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.Sample.Localization
{
    [DisallowMultipleComponent]
    public class LocalizationDemo : MonoBehaviour
    {
        [SerializeField] private Obriren.Localization.Language _language;
        [SerializeField] private TMP_Dropdown _dropdown;
        [SerializeField] private Button _increaseButton, _decreaseButton;
        [SerializeField] private TMP_Text _text;

        private LocalizationLoader _localizationLoader;
        private ValueState _state;

        private ILocalizationPath _baseLocalizationPath;

        private void Awake()
        {
            _localizationLoader = FindAnyObjectByType<LocalizationLoader>();
            _state = GetComponent<ValueState>();

            _dropdown.ClearOptions();

            // The _language field is not updated here. Texts render on every language change, not
            // only the first.
            _localizationLoader.OnLanguageChanged += delegate(bool first, Obriren.Localization.Language language)
            {
                if (first)
                {
                    Debug.Log("Localization Loaded");
                    _baseLocalizationPath = _localizationLoader.Get("ui/sample");
                    InitializeComponents();
                }

                var increasePath = _baseLocalizationPath.Get("increase-button");
                var decreasePath = _baseLocalizationPath.Get("decrease-button");
                var textPath = _baseLocalizationPath.Get("text");

                _increaseButton.GetComponentInChildren<TMP_Text>().text = increasePath.Renderer.Render();
                _decreaseButton.GetComponentInChildren<TMP_Text>().text = decreasePath.Renderer.Render();
                _text.text = textPath.Renderer.Render(_state.Value);
            };
            // The handler is attached before this call, so it is already registered when Load
            // runs.
            InitializeLocalization();
        }

        private void InitializeLocalization()
        {
            var languages = Enum.GetNames(typeof(Obriren.Localization.Language));

            _dropdown.options = languages
                .Select(value => new TMP_Dropdown.OptionData(value))
                .ToList();

            // The selection is set before InitializeComponents adds the onValueChanged listener,
            // so it does not trigger a second Load.
            _dropdown.value = (int)_language;

            _localizationLoader.Load(_language);
        }

        private void InitializeComponents()
        {

            // These listeners are added only from the first-load branch, right after the base path
            // is set, so the path is never null when they run.
            _dropdown.onValueChanged.AddListener(delegate(int value)
            {
                // The option index is used as the enum value, so option 2 becomes the language
                // whose value is 2, matching the order of Enum.GetNames.
                var language = (Obriren.Localization.Language)(byte)value;
                Debug.LogFormat("Language changed: {0}", language);
                _language = language;

                _localizationLoader.Load(language);
            });


            _increaseButton.onClick.AddListener(delegate()
            {
                _state.Increase();
                _text.text = _baseLocalizationPath.Get("text").Renderer.Render(_state.Value);
            });


            _decreaseButton.onClick.AddListener(delegate()
            {
                _state.Decrease();
                var renderer = _baseLocalizationPath.Get("text").Renderer;
                _text.text = renderer.Render(_state.Value);
            });
        }
    }
}
