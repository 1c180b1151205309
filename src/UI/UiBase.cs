using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obriren.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Obriren.UI
{
    /// <summary>
    /// Base of every UI element: binds the children named after an enum's names, wires pointer
    /// callbacks through UiEventHandler, and re-renders localized texts on every language change.
    /// </summary>
    public class UiBase : MonoBehaviour
    {
        /// <summary>
        /// Bound objects per bound type, each array in the enum's order.
        /// </summary>
        private readonly Dictionary<Type, Object[]> _objects = new Dictionary<Type, Object[]>();

        private bool _initialized;
        private string _basePath;

        protected LocalizationLoader _localizationLoader;
        protected ILocalizationPath _baseLocalizationPath;

        private async void Start()
        {
            await Init();
        }

        #region 초기화 메서드

        /// <summary>
        /// Runs once: Start calls it by itself, and every other call returns false, so a caller
        /// that initialises a fresh popup itself makes Start's call a no-op. It completes at once,
        /// so the children an override binds are usable right after an un-awaited call.
        /// </summary>
        public virtual Task<bool> Init()
        {
            if (_initialized)
            {
                return Task.FromResult(false);
            }

            _initialized = true;
            _localizationLoader = FindAnyObjectByType<LocalizationLoader>();

            return Task.FromResult(true);
        }

        #endregion

        #region Bind

        /// <summary>
        /// Finds, for each name of the enum, the first active descendant (or this object) of that
        /// name that has a T; a name not found binds null.
        /// </summary>
        protected void Bind<T>(Type type) where T : Object
        {
            var names = Enum.GetNames(type);
            var objects = new Object[names.Length];
            _objects[typeof(T)] = objects;

            for (var i = 0; i < names.Length; i++)
            {
                if (typeof(T) == typeof(GameObject))
                {
                    objects[i] = Utilities.FindChild(gameObject, names[i], true);
                }
                else
                {
                    objects[i] = Utilities.FindChild<T>(gameObject, names[i], true);
                }

                if (objects[i] == null)
                {
                    Debug.Log($"Failed to bind({names[i]})");
                }
            }
        }

        protected void BindObject(Type type) => Bind<GameObject>(type);
        protected void BindButton(Type type) => Bind<Button>(type);
        protected void BindText(Type type) => Bind<TextMeshProUGUI>(type);
        protected void BindImage(Type type) => Bind<Image>(type);

        #endregion

        #region Get

        protected T Get<T>(int index) where T : Object
        {
            if (!_objects.TryGetValue(typeof(T), out var objects))
            {
                return null;
            }

            return objects[index] as T;
        }

        protected T Get<T>(Enum value) where T : Object => Get<T>(Convert.ToInt32(value));

        protected GameObject GetObject<TEnum>(TEnum value) where TEnum : Enum => Get<GameObject>(value);
        protected Button GetButton(int index) => Get<Button>(index);
        protected Button GetButton<TEnum>(TEnum value) where TEnum : Enum => Get<Button>(value);
        protected TextMeshProUGUI GetText(int index) => Get<TextMeshProUGUI>(index);
        protected TextMeshProUGUI GetText<TEnum>(TEnum value) where TEnum : Enum => Get<TextMeshProUGUI>(value);
        protected Image GetImage(int index) => Get<Image>(index);
        protected Image GetImage<TEnum>(TEnum value) where TEnum : Enum => Get<Image>(value);

        #endregion

        #region Event

        /// <summary>
        /// Adds the action to the go's UiEventHandler (added when missing) for the given event;
        /// earlier bindings stay, so one event can run several actions.
        /// </summary>
        public static void BindEvent(GameObject go, Action action = null, Action<BaseEventData> dragAction = null, UiEvent type = UiEvent.Click)
        {
            var handler = Utilities.GetOrAddComponent<UiEventHandler>(go);

            switch (type)
            {
                case UiEvent.Click:
                    handler.OnClickHandler += action;
                    break;
                case UiEvent.PointerEnter:
                    handler.OnPointerEnterHandler += action;
                    break;
                case UiEvent.PointerExit:
                    handler.OnPointerExitHandler += action;
                    break;
                case UiEvent.Select:
                    handler.OnSelectHandler += action;
                    break;
            }
        }

        public static void BindEvent(Component component, Action action = null, Action<BaseEventData> dragAction = null, UiEvent type = UiEvent.Click)
        {
            BindEvent(component.gameObject, action, dragAction, type);
        }

        /// <summary>
        /// While false, the go's UiEventHandler drops every callback bound to it.
        /// </summary>
        public static void SetInteractable(GameObject go, bool interactable)
        {
            Utilities.GetOrAddComponent<UiEventHandler>(go).SetInteractable(interactable);
        }

        #endregion

        #region Localization

        /// <summary>
        /// From now on every language change resolves the path anew and calls RefreshLocalization.
        /// </summary>
        protected void SetBasePath(string basePath)
        {
            _basePath = basePath;
            _localizationLoader.OnLanguageChanged += HandleLanguageChanged;
        }

        private void HandleLanguageChanged(bool first, Language language)
        {
            _baseLocalizationPath = _localizationLoader.Get(_basePath);
            RefreshLocalization();
        }

        protected virtual void RefreshLocalization()
        {
        }

        protected virtual void OnDisable()
        {
            if (_localizationLoader != null)
            {
                _localizationLoader.OnLanguageChanged -= HandleLanguageChanged;
            }
        }

        #endregion

        #region Sound

        protected void PlayOnClickBasicSound()
        {
            AudioManager.Instance.PlayOneShot("event:/Click", gameObject);
        }

        protected void PlayOnHoverBasicSound()
        {
            AudioManager.Instance.PlayOneShot("event:/Hover", gameObject);
        }

        #endregion
    }
}
