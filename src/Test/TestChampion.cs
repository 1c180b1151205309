/*
 * Drives a test champion whose owning client reads Move and StatCheck input through the Input
 * System and keeps the latest direction. Each frame, the owner sends that direction, scaled by the
 * networked move speed, to a NetworkTransformSynchronizer and flips the sprite by horizontal
 * direction. Start seeds base stats on the server or owner, then only the owner binds input
 * actions, which OnDestroy unhooks. HandleCommands offers a second way to set the direction from
 * command data. Stats and four inventory slots can be logged through StatCheck or, when that
 * action is missing, the P key.
 */
using System.Collections.Generic;
using Obriren.Entity;
using Obriren.Entity.Champions;
using Obriren.Entity.Player.Networks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obriren.Test {
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerInput))]
    public sealed class TestChampion : BaseChampion {
        /// <summary>
        /// Inspector-set speed that Start copies into the networked move speed; it defaults to 5.
        /// </summary>
        [Header("Movement")]
        [SerializeField]
        private float _baseSpeed = 5f;

        private NetworkTransformSynchronizer _transformSync;
        private PlayerInput _playerInput; // New Input System
        private InputAction _moveAction; // Move Action
        private InputAction _statCheckAction; // StatCheck Action
        /// <summary>
        /// Latest move direction, written by input callbacks or HandleCommands and read every
        /// Update; it becomes zero when the Move action is canceled.
        /// </summary>
        private Vector2 _moveInput;

        // 새로운 스탯 시스템 사용
        // MaxHealthPoint, HealthPoint, PhysicalAttackPoint, MagicAttackPoint, ShieldPoint는
        // 모두 BaseChampion에서 상속받음

        protected override void Awake() {
            // Base setup runs first, and both components are cached here because Start and Update
            // depend on them.
            base.Awake();
            _transformSync = GetComponent<NetworkTransformSynchronizer>();
            _playerInput = GetComponent<PlayerInput>();
        }

        private void Start() {
            // 모든 클라이언트에서 기본 스탯 설정 (서버에서 동기화됨)
            if (NetworkManager.Singleton.IsServer || IsOwner) {
                _maxHealthPoint.Value = 100f;
                _healthPoint.Value = 100f;
                _physicalAttackPoint.Value = 10f;
                _magicAttackPoint.Value = 0f;
                _moveSpeed.Value = _baseSpeed;
                _shieldPoint.Value = 0f;
            }

            // 입력 처리는 로컬 플레이어만
            if (!IsOwner) {
                return;
            }

            SetupInputActions();
        }

        public void HandleCommands(IEnumerable<CommandData> commands) {
            foreach (var cmd in commands) {
                // Only Move commands are used. Later Move commands in the same batch overwrite
                // earlier ones, so the last direction wins.
                if (cmd.Type == CommandType.Move) {
                    _moveInput = cmd.MoveDir;
                }
            }
        }

        private void SetupInputActions() {
            // Without PlayerInput neither action is bound, so _moveInput stays zero unless
            // HandleCommands sets it.
            if (_playerInput == null) {
                Debug.LogError("PlayerInput component not found!");
                return;
            }

            // Move 액션 설정
            _moveAction = _playerInput.actions["Move"];
            if (_moveAction != null) {
                _moveAction.performed += OnMovePerformed;
                _moveAction.canceled += OnMoveCanceled;
                _moveAction.Enable(); // Move는 직접 활성화
            }

            // StatCheck 액션 설정
            try {
                _statCheckAction = _playerInput.actions["StatCheck"];
                if (_statCheckAction != null) {
                    _statCheckAction.performed += OnStatCheckPerformed;
                    _statCheckAction.Enable(); // StatCheck도 직접 활성화
                }
            }
            catch {
                Debug.Log("StatCheck action not found in Input Actions, using fallback");
            }
        }

        private void Update() {
            // 로컬 플레이어만 입력 처리
            if (!IsOwner) {
                return;
            }

            // 네트워크 동기화 (바인딩 방식 - 권장)
            if (_transformSync != null && _moveSpeed.Value > 0f) {
                _transformSync.InputVelocity(_moveInput * _moveSpeed.Value);

                // Sprite 좌우 반전 (왼쪽으로 이동 시 Sprite 반전)
                if (_moveInput.x != 0f) {
                    SynchronizeSpriteFlip(_moveInput.x < 0f);
                }
            }

            // New Input System 키보드 입력 처리
            if (_statCheckAction == null && Keyboard.current != null && Keyboard.current.pKey.wasPressedThisFrame) {
                PrintStats();
                PrintInventory();
            }
        }

        private void PrintInventory() {
            var itemCollection = GetComponent<Entity.Items.PlayerItemCollectionExtended>();
            if (itemCollection == null) {
                Debug.LogWarning("PlayerItemCollectionExtended 컴포넌트가 없습니다!");
                return;
            }

            Debug.Log("=== 인벤토리 상태 ===");
            // Walks a fixed four slots, matching the /4 in the count line. Empty slots log as
            // empty, and an item without a name logs as Unknown.
            for (var i = 0; i < 4; i++) {
                var item = itemCollection.GetItem(i);
                if (item != null) {
                    var itemName = item.Name?.Render() ?? "Unknown";

                    Debug.Log($"슬롯 {i + 1}: {itemName}");
                }
                else {
                    Debug.Log($"슬롯 {i + 1}: [비어있음]");
                }
            }

            Debug.Log($"아이템 개수: {itemCollection.ItemCount}/4");
            Debug.Log("==================");
        }

        private void OnDestroy() {
            // 입력 액션 이벤트 해제
            if (_moveAction != null) {
                _moveAction.performed -= OnMovePerformed;
                _moveAction.canceled -= OnMoveCanceled;
                _moveAction.Disable();
            }

            if (_statCheckAction != null) {
                _statCheckAction.performed -= OnStatCheckPerformed;
                _statCheckAction.Disable();
            }
        }

        private void OnMovePerformed(InputAction.CallbackContext context) {
            _moveInput = context.ReadValue<Vector2>();
        }

        private void OnMoveCanceled(InputAction.CallbackContext context) {
            _moveInput = Vector2.zero;
        }

        private void OnStatCheckPerformed(InputAction.CallbackContext context) {
            PrintStats();
            PrintInventory();
        }

        private void PrintStats() {
            Debug.Log("=== 현재 스탯 ===");
            Debug.Log($"HP: {_healthPoint.Value}/{_maxHealthPoint.Value}");
            Debug.Log($"Shield: {_shieldPoint.Value}");
            Debug.Log($"Physical Attack: {_physicalAttackPoint.Value}");
            Debug.Log($"Magic Attack: {_magicAttackPoint.Value}");
            Debug.Log($"Total Attack: {TotalAttackPoint}");
            Debug.Log($"Speed: {_moveSpeed.Value}");
            Debug.Log("================");
        }


        /// <summary>
        /// An empty list is returned, so this champion offers no actions.
        /// </summary>
        protected override IEnumerable<IChampionAction> GetAvailableActions() {
            return new List<IChampionAction>();
        }

        /// <summary>
        /// Overridden with an empty body, so revive requests, including those from
        /// ReviveAllPlayerRpc, have no effect on this champion.
        /// </summary>
        public override void ReviveRpc() {
        }
    }
}
