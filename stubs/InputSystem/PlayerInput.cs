// Stand-in for the Input System's PlayerInput: holds an actions asset (its own copy when another
// active PlayerInput already uses it), enables the current action map while input is active, and
// notifies by messages, UnityEvents or a C# event as its notification behaviour says.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    public class PlayerInput : MonoBehaviour
    {
        private static readonly List<PlayerInput> _active = new();

        [SerializeField] private InputActionAsset m_Actions;
        [SerializeField] private string m_DefaultActionMap;
        [SerializeField] private PlayerNotifications m_NotificationBehavior;
        [SerializeField] private List<ActionEvent> m_ActionEvents = new();

        [NonSerialized] private bool _initialized;
        [NonSerialized] private bool _inputActive;
        [NonSerialized] private InputActionMap _currentMap;

        public event Action<InputAction.CallbackContext> onActionTriggered;

        internal static void DropAll() => _active.Clear();

        public InputActionAsset actions
        {
            get { Initialize(); return m_Actions; }
            set
            {
                if (m_Actions == value) return;
                Unhook();
                _currentMap?.Disable();
                _currentMap = null;
                m_Actions = value;
                _initialized = false;
                if (isActiveAndEnabled) { Initialize(); if (_inputActive) ActivateInput(); }
            }
        }

        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }
        public PlayerNotifications notificationBehavior { get => m_NotificationBehavior; set => m_NotificationBehavior = value; }
        public IReadOnlyList<ActionEvent> actionEvents => m_ActionEvents ??= new List<ActionEvent>();
        public bool inputIsActive => _inputActive;

        public InputActionMap currentActionMap
        {
            get => _currentMap;
            set
            {
                var old = _currentMap;
                _currentMap = null;
                old?.Disable();
                _currentMap = value;
                _currentMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            Initialize();
            var map = m_Actions?.FindActionMap(mapNameOrId);
            if (map == null)
            {
                Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions?.name}'");
                return;
            }
            currentActionMap = map;
        }

        public void ActivateInput()
        {
            Initialize();
            _inputActive = true;
            if (_currentMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap)) SwitchCurrentActionMap(m_DefaultActionMap);
            else _currentMap?.Enable();
        }

        public void DeactivateInput()
        {
            _currentMap?.Disable();
            _inputActive = false;
        }

        protected virtual void OnEnable()
        {
            _active.Add(this);
            Initialize();
            ActivateInput();
        }

        protected virtual void OnDisable()
        {
            _active.Remove(this);
            DeactivateInput();
        }

        private void Initialize()
        {
            if (_initialized || m_Actions == null || !gameObject.activeInHierarchy) return;
            _initialized = true;
            // A second player on the same asset gets its own copy, as Unity's PlayerInput does.
            if (_active.Any(p => p != this && p.m_Actions == m_Actions)) m_Actions = m_Actions.Duplicate();
            foreach (var map in m_Actions.actionMaps) map.actionTriggered += OnActionTriggered;
        }

        private void Unhook()
        {
            if (!_initialized || m_Actions == null) return;
            foreach (var map in m_Actions.actionMaps) map.actionTriggered -= OnActionTriggered;
        }

        private void OnActionTriggered(InputAction.CallbackContext ctx)
        {
            if (this == null || !isActiveAndEnabled) return;
            switch (m_NotificationBehavior)
            {
                case PlayerNotifications.SendMessages:
                case PlayerNotifications.BroadcastMessages:
                    if (!(ctx.performed || (ctx.canceled && ctx.action.type == InputActionType.Value))) return;
                    var message = "On" + ctx.action.name.Replace(" ", "");
                    var value = new InputValue(ctx);
                    if (m_NotificationBehavior == PlayerNotifications.SendMessages) SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
                    else BroadcastMessage(message, value, SendMessageOptions.DontRequireReceiver);
                    break;
                case PlayerNotifications.InvokeUnityEvents:
                    foreach (var e in actionEvents)
                    {
                        if (e.Matches(ctx.action)) e.Invoke(ctx);
                    }
                    break;
                default:
                    onActionTriggered?.Invoke(ctx);
                    break;
            }
        }

        /// <summary>The UnityEvent of one action ("Map/Action", the action's name or its id).</summary>
        [Serializable]
        public class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            [SerializeField] private string m_ActionId;
            [SerializeField] private string m_ActionName;

            public string actionId => m_ActionId;
            public string actionName => m_ActionName;

            public ActionEvent() { }
            public ActionEvent(InputAction action) { m_ActionId = action.id.ToString(); m_ActionName = action.ToString(); }

            internal bool Matches(InputAction action)
            {
                if (!string.IsNullOrEmpty(m_ActionId) && Guid.TryParse(m_ActionId, out var g) && g == action.id) return true;
                if (string.IsNullOrEmpty(m_ActionName)) return false;
                var n = m_ActionName.Split('[')[0].Trim();
                return string.Equals(n, action.ToString(), StringComparison.OrdinalIgnoreCase) || string.Equals(n, action.name, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>The value sent with PlayerInput's "On{Action}" messages.</summary>
    public class InputValue
    {
        private readonly InputAction.CallbackContext _ctx;
        internal InputValue(InputAction.CallbackContext ctx) { _ctx = ctx; }
        public TValue Get<TValue>() where TValue : struct => _ctx.ReadValue<TValue>();
        public object Get() => _ctx.ReadValueAsObject();
        public bool isPressed => _ctx.ReadValueAsButton();
    }
}
