/*
 * Exercises the localization loader, popup UI binding, pointer handling, the input manager
 * singleton and the message broker in a Scene-based fixture whose frames are advanced by hand with
 * Engine.Step and Engine.Run. Each test builds its own GameObjects through Build or Actors and
 * asserts on text, counts or transforms only after the frames it advances. Localization results
 * depend on call order: the language in effect is whichever Load ran last, and a renderer fetched
 * earlier picks it up when it renders.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obriren.Localization;
using Obriren.Tests.Support;
using Obriren.Tests.Utility.Messages.Scenes;
using Obriren.UI;
using Obriren.Utility.Messages;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Obriren.Tests
{
    public class LocalizationAndUiTests : Scene
    {
        [Fact]
        public void Loader_RendersPathsWithArguments_AndKeptRenderersFollowTheNextLanguage()
        {
            // Build takes a name and a callback that adds the component. The GameObject it returns
            // is then asked for that same component.
            var loader = Build("Localization", go => go.AddComponent<LocalizationLoader>()).GetComponent<LocalizationLoader>();
            // Each OnLanguageChanged call is recorded as a (first, language) pair, so both the
            // order of the calls and the first-load flag can be checked after the two loads.
            var heard = new List<(bool, Language)>();
            loader.OnLanguageChanged += (first, language) => heard.Add((first, language));

            loader.Load(Language.CN);
            // The renderer is fetched once under CN and reused after the switch to EN. This is how
            // the test shows that a kept renderer follows the later language. Render(7) fills the
            // entry's argument.
            var text = loader.Get("ui/sample").Get("text").Renderer;
            Assert.Equal("当前数值：7", text.Render(7));
            // A full slash path reaches a nested entry in one Get. Render with no arguments gives
            // the plain text.
            Assert.Equal("取消", loader.Get("ui/confirm/cancel/text").Renderer.Render());

            loader.Load(Language.EN);
            Assert.Equal("Value: 7", text.Render(7));
            // The first Load reports true and the second reports false, in load order.
            Assert.Equal(new[] { (true, Language.CN), (false, Language.EN) }, heard);
            // Looking up a path whose last segment is absent and reading its Renderer ends in
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => loader.Get("ui/sample/missing").Renderer);
        }

        [Fact]
        public async Task Popup_BindsChildrenByEnumNames_InitsOnce_AndRerendersOnLanguageChange()
        {
            // Both managers exist before the popup is shown, because ShowPopupUI is reached
            // through UiManager.Instance.
            Build("UiManager", go => go.AddComponent<UiManager>());
            Build("AudioManager", go => go.AddComponent<AudioManager>());
            var loader = Build("Localization", go => go.AddComponent<LocalizationLoader>()).GetComponent<LocalizationLoader>();
            var popup = UiManager.Instance.ShowPopupUI<UiConfirmPopup>();
            // Children are found by path names. The popup binds to these same names, so renaming
            // them in the prefab would break the binding.
            var confirmText = popup.transform.Find("ConfirmButton/ConfirmButtonText").GetComponent<TextMeshProUGUI>();
            int confirmed = 0;
            popup.OnConfirmed += () => confirmed++;

            Engine.Step(); // Start runs Init
            Assert.Equal("확인", confirmText.text); // "Locale" unset: KR
            // A second Init returns false, which confirms that the Init run by Start counted and
            // that a popup initializes only once.
            Assert.False(await popup.Init());

            // Loading EN rewrites the bound text with no call on the popup itself.
            loader.Load(Language.EN);
            Assert.Equal("OK", confirmText.text);
            // SetMessage writes its argument as literal text rather than as a localization key.
            popup.SetMessage("quit?");
            Assert.Equal("quit?", popup.transform.Find("MessageText").GetComponent<TextMeshProUGUI>().text);

            var button = popup.transform.Find("ConfirmButton").gameObject;
            // A synthetic click sent through ExecuteEvents reaches the button's click handler,
            // which raises OnConfirmed exactly once.
            ExecuteEvents.Execute(button, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Assert.Equal(1, confirmed);
        }

        [Fact]
        public void EventHandler_ReleasedWhileNotInteractable_StopsThePressedCallback()
        {
            var handler = Build("Button", go => go.AddComponent<UiEventHandler>()).GetComponent<UiEventHandler>();
            int pressed = 0;
            handler.OnPointerPressedHandler = () => pressed++;
            var data = new PointerEventData(EventSystem.current);

            // The press starts the pressed state, and the Step lets one frame pass while it is
            // held.
            ExecuteEvents.Execute(handler.gameObject, data, ExecuteEvents.pointerDownHandler);
            Engine.Step();
            // Interactable is turned off before the release, so the release arrives while the
            // handler is not interactable. That is the case under test.
            handler.SetInteractable(false);
            ExecuteEvents.Execute(handler.gameObject, data, ExecuteEvents.pointerUpHandler);
            // The count is snapshotted right after the release. Calls made while the button was
            // held are allowed; any call after this point fails the assert.
            int held = pressed;
            Engine.Run(0.5f);
            // Re-enabling must not revive the callback. The second half second checks that no
            // pending press survives the disable.
            handler.SetInteractable(true);
            Engine.Run(0.5f);
            Assert.Equal(held, pressed);
        }

        [Fact]
        public void MadnessPopup_EachConfirmFlipsTheLayers_SoTheSecondRestoresTheirOrder()
        {
            Build("UiManager", go => go.AddComponent<UiManager>());
            Actors.BuildInputManager();
            var layers = UiManager.Instance.ShowPopupUI<UiMadnessPopup>().transform.Find("Layers");
            Engine.Step(); // Start runs Init
            // Order reads the names of the first two children, so it reports the sibling order
            // that each confirm changes.
            string Order() => layers.GetChild(0).name + "," + layers.GetChild(1).name;

            // Enter gets a frame pressed and a frame released, and that counts as one confirm.
            InputHost.Press("enter");
            Engine.Step();
            InputHost.Release("enter");
            Engine.Step();
            Assert.Equal("FrontLayer,BackLayer", Order());
            // A second press alone, with no release, flips the layers again.
            InputHost.Press("enter");
            Engine.Step();
            Assert.Equal("BackLayer,FrontLayer", Order());
        }

        [Fact]
        public void InputManager_ASecondOne_GoesWithItsGameObjectAndPlayerInput()
        {
            // Both managers are built in the same frame. The Step lets the duplicate notice the
            // first one and remove itself.
            var first = Actors.BuildInputManager();
            var second = Actors.BuildInputManager();
            Engine.Step();
            // This comparison relies on Unity's overloaded ==, which is true for a destroyed
            // object even while the C# reference is still held.
            Assert.True(second == null);
            // Exactly one PlayerInput is left, and it belongs to the first manager, so the
            // duplicate took its own PlayerInput with it.
            Assert.Same(first.GetComponent<PlayerInput>(), Assert.Single(Object.FindObjectsByType<PlayerInput>(FindObjectsSortMode.None)));
        }

        [Fact]
        public void Broker_DeliversAMessageToEveryEnabledReceiverOfItsType()
        {
            // A local factory that instantiates the PlayerMovement prefab from Resources on each
            // call.
            PlayerMovement Player() => Object.Instantiate(Resources.Load<GameObject>("Prefab/Test/PlayerMovement")).GetComponent<PlayerMovement>();
            var first = Player();
            var second = Player();
            var bodies = new[] { first.GetComponent<Rigidbody2D>(), second.GetComponent<Rigidbody2D>() };
            var other = new List<string>();
            // This receiver is typed on Vector2, which differs from the PlayerMovementData being
            // sent. It records topics into other, so an empty list shows that delivery is filtered
            // by message type.
            var receiver = new Receiver<Vector2>(other);
            MessageBroker.Instance.RegisterReceiver(receiver);

            // Sent with an empty topic while both players are enabled, so both take the rightward
            // move during the next Step.
            MessageBroker.Instance.SendMessage(string.Empty, new PlayerMovementData(Vector2.right));
            Engine.Step();
            second.enabled = false; // unregisters
            // Re-enabling second before the Step does not give it this up message. Its body ends
            // with y exactly 0, so delivery goes only to receivers registered at send time.
            MessageBroker.Instance.SendMessage(string.Empty, new PlayerMovementData(Vector2.up));
            second.enabled = true;
            Engine.Step();
            // The broker is a singleton, so the test removes its own receiver before finishing.
            MessageBroker.Instance.UnregisterReceiver(receiver);

            Assert.True(bodies[0].position.y > 0);
            Assert.True(bodies[1].position.x > 0 && bodies[1].position.y == 0);
            Assert.Empty(other);
        }

        /// <summary>
        /// Keeps only the topic of each message it receives, which is enough to show whether
        /// anything reached it.
        /// </summary>
        private sealed class Receiver<T> : IMessageReceiver<T>
        {
            private readonly List<string> _heard;
            public Receiver(List<string> heard) => _heard = heard;
            public void OnReceiveMessage(string topic, T message) => _heard.Add(topic);
        }
    }
}
