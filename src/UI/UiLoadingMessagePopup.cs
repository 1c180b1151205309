/*
 * Displays a message followed by one to three dots that cycle every _messageUpdateInterval
 * seconds, driven by a coroutine that SetMessage restarts.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Obriren.UI {
    public class UiLoadingMessagePopup : UiPopup {
        enum TextList {
            MessageText,
        }

        enum ImageList {
            BackgroundImage,
        }

        [SerializeField] private float _messageUpdateInterval = 0.5f;
        private string _message;
        private Coroutine _messageCoroutine;

        public override async Task<bool> Init() {
            if (!await base.Init()) 
                return false;

            BindText(typeof(TextList));
            BindImage(typeof(ImageList));
            
            return true;
        }

        public void SetMessage(string message) {
            _message = message;
            // Stopping the previous loop keeps a single coroutine writing the text.
            if (_messageCoroutine != null)
                StopCoroutine(_messageCoroutine);
            _messageCoroutine = StartCoroutine(UpdateMessage());
        }

        /// <summary>
        /// Runs until it is stopped or the GameObject is deactivated or destroyed.
        /// </summary>
        IEnumerator UpdateMessage() {
            int dotCount = 0;

            while (true) {
                // Cycles 1, 2, 3, 1: from 3, 3 % 3 is 0, and adding 1 gives 1 dot.
                dotCount = (dotCount % 3) + 1;
                string dots = new string('.', dotCount);

                GetText(TextList.MessageText).text = _message + dots;

                yield return new WaitForSeconds(_messageUpdateInterval);
            }
        }
    }
}
