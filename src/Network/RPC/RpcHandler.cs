/*
 * Sends game-wide commands as Netcode RPCs. All but one run on every peer and act on that peer's
 * own UI, audio or local player champion. SpawnPlayerRpc runs only on the server. One instance is
 * kept through the static Instance property. Each handler first returns if the local
 * NetworkManager is missing or not listening, so nothing runs before a session starts or after it
 * stops.
 */
using System.Threading.Tasks;
using Obriren.UI;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Network.RPC {
    public class RpcHandler : NetworkBehaviour {
        public static RpcHandler Instance { get; private set; }

        /// <summary>
        /// The first instance to wake is kept; any later copy destroys its own GameObject, so
        /// Instance keeps pointing at the first one.
        /// </summary>
        private void Awake() {
            if (Instance == null) {
                Instance = this;
            }
            else {
                Destroy(gameObject);
            }
        }

        // 1. 텍스트 모드: 메시지만 키(Key)로 보냄
        [Rpc(SendTo.Everyone)]
        public void SendEndGameMessageRpc(string message) {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            var popup = UiManager.Instance.ShowPopupUI<UiDialoguePopup>();
            popup.Init();
            // 키값 그대로 넘김. 클라이언트 스스로 번역
            popup.SetMessage(message);

            // The confirm event can fire more than once, so this flag makes leaving the session
            // and shutting down happen at most once per popup.
            var handled = false;
            popup.OnConfirmed += async () => {
                if (handled) {
                    return;
                }

                handled = true;
                await HandleEndGameAsync();
            };
        }

        /// <summary>
        /// Leaving the session is awaited before Netcode is shut down, and shutdown is skipped when
        /// no NetworkManager singleton exists.
        /// </summary>
        private async Task HandleEndGameAsync() {
            await SessionConnector.Instance.LeaveSessionAsync();
            if (NetworkManager.Singleton != null) {
                NetworkManager.Singleton.Shutdown();
            }
        }

        [Rpc(SendTo.Everyone)]
        public void PlayBGMRpc(string bgmPath) {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            if (AudioManager.Instance != null) {
                AudioManager.Instance.PlayBGM(bgmPath);
            }
        }

        [Rpc(SendTo.Everyone)]
        public void SendMessageRpc(string message) {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            if (UiManager.Instance == null) {
                return;
            }

            // 클라이언트 각자 팝업 띄우고 자기 언어로 번역
            var popup = UiManager.Instance.ShowPopupUI<UiDialoguePopup>();
            popup.Init();
            popup.SetMessage(message);

            // Unlike the end-game popup, confirming this one only closes it and keeps the session
            // running.
            popup.OnConfirmed += () => { UiManager.Instance.ClosePopupUI(popup); };
        }

        [Rpc(SendTo.Everyone)]
        public void ShowUiEnterDungeonPopupRpc() {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            if (UiManager.Instance == null) {
                return;
            }

            UiManager.Instance.ShowPopupUI<UiEnterDungeonPopup>();
        }

        [Rpc(SendTo.Everyone)]
        public void ReviveAllPlayerRpc() {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            // Each peer revives only its own local champion. A champion whose MadnessPoint has
            // reached 100 is left as it is: at 100 the method returns, while at 99.5 ReviveRpc is
            // called.
            var playerChampion =
                NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<Entity.Champions.BaseChampion>();
            if (playerChampion.MadnessPoint.Value >= 100) {
                return;
            }

            playerChampion.ReviveRpc();
        }

        [Rpc(SendTo.Everyone)]
        public void MadnessAllPlayerRpc() {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            var playerChampion =
                NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<Entity.Champions.BaseChampion>();
            // Each peer sets its own champion's MadnessPoint to 100, which is the threshold at
            // which ReviveAllPlayerRpc skips reviving.
            playerChampion.MadnessPoint.Value = 100f;
        }

        [Rpc(SendTo.Everyone)]
        public void TeleportToRpc(Vector3 pos) {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            var playerChampion =
                NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<Entity.Champions.BaseChampion>();
            // Each peer moves its own champion to the same world position by setting the transform
            // directly.
            playerChampion.transform.position = pos;
        }

        [Rpc(SendTo.Server)]
        public void SpawnPlayerRpc(ulong clientId) {
            if (NetworkManager == null || !NetworkManager.IsListening) {
                return;
            }

            if (CharacterManager.Instance == null) {
                return;
            }

            // This runs on the server, and it spawns a character for the client id passed in
            // rather than for the caller.
            CharacterManager.Instance.SpawnCharacterForPlayer(clientId);
        }
    }
}
