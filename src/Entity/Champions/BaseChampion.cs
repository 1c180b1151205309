using DG.Tweening;
using Obriren.Entity;
using Obriren.Entity.Actions;
using Obriren.Entity.Actions.Manager;
using Obriren.Entity.Actions.Manager.Events;
using Obriren.Entity.Champions.Events;
using Obriren.Entity.EntityBehaviours;
using Obriren.Entity.Items;
using Obriren.Entity.Player;
using Obriren.Entity.Player.Items;
using Obriren.Entity.Player.Status;
using Obriren.Entity.Skill;
using Obriren.Items;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Tilemaps;
using static UnityEngine.EventSystems.EventTrigger;
using static UnityEngine.GraphicsBuffer;


#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Obriren.Entity.Champions
{
    [DisallowMultipleComponent]
    public abstract class BaseChampion : BehavioralNetworkEntityBehaviour
    {
        protected readonly ChampionActionQueue _actionQueue = new();

        [SerializeField] protected UnityEngine.Transform _headPoint;
        [SerializeField] private ChampionProfile _profile;

        /// <summary>
        /// 체력 (HP) - 0이 되면 사망
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _healthPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 최대 체력 - HP의 상한선 (회복 시 초과 불가)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _maxHealthPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 방어력 (Shield/Defense Point) - 받는 물리 피해 감소
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _shieldPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 재생력 (Regeneration Rate) - 초당 체력 회복량 (퍼센트)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _regenerationRate = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 물리 공격력 (Physical Attack Point) - 물리 피해 계산
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _physicalAttackPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 마법 공격력 (Magic Attack Point) - 마법 피해 계산
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _magicAttackPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 총 공격력 (Total Attack Point) - 물리 + 마법 공격력 합계
        /// </summary>
        public float TotalAttackPoint => _physicalAttackPoint.Value + _magicAttackPoint.Value;

        /// <summary>
        /// 치명타 확률 (Critical Rate) - 0~1 (0% ~ 100%)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _criticalRate = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 치명타 피해 배율 (Critical Damage Multiplier) - 1.5 = 150% 피해
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _criticalDamage = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 궁극기 피해 배율 (Ultimate Damage Multiplier)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _ultimateDamageMultiplier = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 공격 속도 (Attack Speed) - 초당 공격 횟수
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _attackSpeed = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 이동 속도 (Movement Speed)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _moveSpeed = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 광기 포인트 (Madness Point) - 특수 자원 (궁극기 게이지 등)
        /// </summary>
        [SerializeField] protected NetworkVariable<float> _madnessPoint = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// 쿨타임 감소율 (Cooldown Decrement) - 스킬 재사용 대기시간 감소
        /// </summary>
        [SerializeField] protected NetworkVariable<int> _cooldownDecrement = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        [SerializeField] protected NetworkVariable<float> _reducedDamagePercent = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        private readonly HashSet<ulong> _appliedMaxHpIncreaseItemInstanceIds = new();

        #region Live Status
        public event Action<float> OnDamageTaken;
        public event Action OnHealthBelowHalf;
        public event Action OnHealthAboveHalf;
        public event Action OnDeath;
        public event Action<float> OnRevival;

        public event Action OnStunAction;

        public event Action OnRevive;

        private float _lastDamageTime = -10f;

        /// <summary>
        /// 마지막 피해를 받은 시간
        /// </summary>
        public float LastDamageTime => _lastDamageTime;

        /// <summary>
        /// 전투 중인지 여부 (최근 3초 내 피해 받음)
        /// </summary>
        public bool IsInCombat => Time.time - _lastDamageTime < 3f;
        #endregion

        #region Pets
        ItemTagController<BehavioralNetworkEntityBehaviour> _itemTagController;
        public ItemTagController<BehavioralNetworkEntityBehaviour> GetItemTagController() => _itemTagController;
        #endregion

        protected PlayerItemCollectionExtended _itemCollection;

        #region Getter
        public NetworkVariable<float> HealthPoint => _healthPoint;
        public NetworkVariable<float> MaxHealthPoint => _maxHealthPoint;
        public NetworkVariable<float> ShieldPoint => _shieldPoint;
        public NetworkVariable<float> RegenerationRate => _regenerationRate;
        public NetworkVariable<float> PhysicalAttackPoint => _physicalAttackPoint;
        public NetworkVariable<float> MagicAttackPoint => _magicAttackPoint;
        public NetworkVariable<float> CriticalRate => _criticalRate;
        public NetworkVariable<float> CriticalDamage => _criticalDamage;
        public NetworkVariable<float> UltimateDamageMultiplier => _ultimateDamageMultiplier;
        public NetworkVariable<float> MoveSpeed => _moveSpeed;
        public NetworkVariable<int> CooldownDecrement => _cooldownDecrement;
        public NetworkVariable<float> MadnessPoint => _madnessPoint;

        public NetworkVariable<float> reducedDamagePercent => _reducedDamagePercent;
        public SpriteRenderer SpriteRenderer => _spriteRenderer;
        public Tilemap GroundTilemap { get => _groundTilemap; set => _groundTilemap = value; }

        #region Player Combat Layers
        public AttackTargets AttackTargets => _attackTargets.Value;

        protected NetworkVariable<AttackTargets> _attackTargets = new NetworkVariable<AttackTargets>(AttackTargets.MONSTER, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        public AttackTargets HitTargets => _hitTargets.Value;

        protected NetworkVariable<AttackTargets> _hitTargets = new NetworkVariable<AttackTargets>(AttackTargets.OPPONNENT, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        #endregion

        #endregion

        protected bool _canControl = true;

        // 최후의 저항 관련
        private LastStandEffect _lastStandEffect;
        private Coroutine _lastStandCoroutine;
        private bool _wasHealthBelowHalf = false;

        private class LastStandEffect
        {
            public float AttackBonus;
            public float Duration;
            public float StartTime;
            public bool IsActive;
        }

        // 재생 코루틴
        private Coroutine _regenerationCoroutine;
        private float _regenerationDuration;

        #region Unity Lifecycle

        protected SpriteRenderer _spriteRenderer;

        // SpriteRenderer 동기화 상태
        private bool _isSpriteRendererSynchronizing = false;

        protected PlayerDamageState _playerDamageState = null;

        protected override void Awake()
        {
            base.Awake();

            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();

            foreach (var action in GetAvailableActions())
            {
                EntityActionManager.AddAction(action);
            }

            InitializeItemSystem();
        }

        private void InitializeItemSystem()
        {
            _itemTagController = new ItemTagController<BehavioralNetworkEntityBehaviour>(this);

            ItemTagHandlers.Initialize(_itemTagController);

            _itemCollection = GetComponent<PlayerItemCollectionExtended>();
            RegisterItemListeners();
        }

        private void RegisterItemListeners()
        {
            if (_itemCollection == null)
                return;

            _itemCollection.OnItemAddedToSlot += OnItemAdded;
            _itemCollection.OnItemRemovedFromSlot += OnItemRemoved;
            _itemCollection.OnConsumableUsed += OnConsumableUsed;
            _itemCollection.OnActiveItemUsed += OnActiveItemUsed;
        }

        public override void OnNetworkSpawn()
        {
            if (IsOwner)
            {
                // Networked 스탯을 _profile로 초기화
                _maxHealthPoint.Value = _profile.HealthPoint;
                _healthPoint.Value = _profile.HealthPoint;
                _physicalAttackPoint.Value = _profile.PhysicalAttackPoint;
                _magicAttackPoint.Value = _profile.MagicAttackPoint;
                _moveSpeed.Value = _profile.MoveSpeed;
                _cooldownDecrement.Value = _profile.CooldownDecrement;
                _attackSpeed.Value = _profile.AttackSpeed;
                _ultimateDamageMultiplier.Value = 1.0f;
                reducedDamagePercent.Value = 1.0f;



                // 체력 변화 감지 (Owner만)
                _healthPoint.OnValueChanged += OnHealthChanged;
            }
            else
            {
                // 다른 클라이언트에서는 체력 감소 시 히트 이펙트만 재생
                _healthPoint.OnValueChanged += (previous, current) =>
                {
                    if (current < previous)
                    {
                        if (_hitEffectCoroutine != null)
                        {
                            StopCoroutine(_hitEffectCoroutine);
                        }

                        _hitEffectCoroutine = StartCoroutine(HitEffect());
                    }
                };
            }

            GlobalDataBus<ChampionSpawnEvent>.Send(new ChampionSpawnEvent(this));
        }

        public override void OnNetworkDespawn()
        {
            if (IsOwner)
            {
                _healthPoint.OnValueChanged -= OnHealthChanged;
            }

            // 아이템 이벤트 구독 해제
            if (_itemCollection != null)
            {
                _itemCollection.OnItemAddedToSlot -= OnItemAdded;
                _itemCollection.OnItemRemovedFromSlot -= OnItemRemoved;
                _itemCollection.OnConsumableUsed -= OnConsumableUsed;
                _itemCollection.OnActiveItemUsed -= OnActiveItemUsed;
            }

            GlobalDataBus<ChampionDespawnEvent>.Send(new ChampionDespawnEvent(this));
        }

        #endregion

        #region Hit Effect

        // 피해 효과 보여주기 코루틴 핸들
        private Coroutine _hitEffectCoroutine;
        private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");

        private IEnumerator HitEffect(float duration = .1f)
        {
            var material = SpriteRenderer.material;

            material.SetFloat(FlashAmount, 0);

            yield return new WaitForSeconds(duration);

            material.SetFloat(FlashAmount, .4f);

            yield return new WaitForSeconds(duration);

            material.SetFloat(FlashAmount, 0);

            _hitEffectCoroutine = null;
        }

        #endregion

        #region Ground Tilemap
        private Tilemap _groundTilemap;

        /// <summary>
        /// 타일맵에 벗어났는지 확인합니다. Y 위치는 무시됩니다.
        /// </summary>
        /// <param name="worldPos"></param>
        /// <returns></returns>
        protected bool IsWalkableXZ(Vector3 worldPos)
        {
            if (GroundTilemap == null)
            {
                Debug.LogWarning("GroundTilemap is not assigned.");
                return true; // 예외: 타일맵 없으면 이동 허용
            }

            float groundY = GroundTilemap.transform.position.y;
            Vector3 checkPos = new Vector3(worldPos.x, groundY, worldPos.z);
            Vector3Int cellPos = GroundTilemap.WorldToCell(checkPos);
            return GroundTilemap.HasTile(cellPos);
        }

        #endregion

        #region Item Initialize
        /// <summary>
        /// 아이템 인스턴스 1개에 대해 최초 1회만 MaxHealthPoint 증가를 적용합니다.
        /// (같은 API를 다시 호출해도 중복 적용되지 않음)
        /// </summary>
        public void ApplyInitialHealthBoost(ulong itemInstanceId, float hpIncreaseAmount)
        {
            if (itemInstanceId == 0)
                return;

            if (_appliedMaxHpIncreaseItemInstanceIds.Contains(itemInstanceId))
            {
                Debug.Log($"[BaseChampion] 아이템 인스턴스 '{itemInstanceId}'의 최초 체력 증가는 이미 적용되었습니다.");
                return;
            }

            HealthPoint.Value = Mathf.Min(HealthPoint.Value + hpIncreaseAmount, MaxHealthPoint.Value);

            _appliedMaxHpIncreaseItemInstanceIds.Add(itemInstanceId);
            Debug.Log($"[BaseChampion] 아이템 인스턴스 '{itemInstanceId}' 최초 획득! 현재 체력 +{hpIncreaseAmount}");
        }
        #endregion

        #region Health Change Detection

        /// <summary>
        /// 체력 변화를 감지하여 이벤트를 발행합니다
        /// </summary>
        private void OnHealthChanged(float oldValue, float newValue)
        {
            // 피해를 받았을 때
            if (newValue < oldValue)
            {
                float damageReceived = oldValue - newValue;
                _lastDamageTime = Time.time;
                OnDamageTaken?.Invoke(damageReceived);

                Debug.Log($"[{GetType().Name}] 피해 {damageReceived} 받음 (HP: {newValue}/{_maxHealthPoint.Value})");

                // 히트 효과 재생
                if (_hitEffectCoroutine != null)
                {
                    StopCoroutine(_hitEffectCoroutine);
                }

                _hitEffectCoroutine = StartCoroutine(HitEffect());
            }

            // HP 50% 이하/초과 체크
            bool isBelowHalf = (newValue / _maxHealthPoint.Value) * 100f <= 50f;
            if (isBelowHalf != _wasHealthBelowHalf)
            {
                if (isBelowHalf)
                {
                    OnHealthBelowHalf?.Invoke();
                    Debug.Log($"[{GetType().Name}] HP 50% 이하!");
                }
                else
                {
                    OnHealthAboveHalf?.Invoke();
                    Debug.Log($"[{GetType().Name}] HP 50% 초과!");
                }
                _wasHealthBelowHalf = isBelowHalf;
            }

            // 사망 체크
            if (newValue <= 0 && oldValue > 0)
            {
                OnDeath?.Invoke();
                Debug.Log($"[{GetType().Name}] 사망!");
            }
        }
        #endregion

        #region Last Stand Effect (최후의 저항)

        /// <summary>
        /// 최후의 저항 효과를 설정합니다
        /// </summary>
        public void SetLastStandEffect(float attackBonus, float duration)
        {
            if (_lastStandEffect != null)
            {
                RemoveLastStandEffect();
            }

            _lastStandEffect = new LastStandEffect
            {
                AttackBonus = attackBonus,
                Duration = duration,
                StartTime = Time.time,
                IsActive = false
            };

            OnHealthBelowHalf += ActivateLastStand;
            OnHealthAboveHalf += DeactivateLastStand;

            // 현재 HP 상태 체크
            if ((_healthPoint.Value / _maxHealthPoint.Value) * 100f <= 50f)
            {
                ActivateLastStand();
            }

            if (_lastStandCoroutine != null)
            {
                StopCoroutine(_lastStandCoroutine);
            }

            _lastStandCoroutine = StartCoroutine(LastStandDurationCoroutine(duration));
        }

        /// <summary>
        /// 최후의 저항 효과를 제거합니다
        /// </summary>
        public void RemoveLastStandEffect()
        {
            if (_lastStandEffect != null && _lastStandEffect.IsActive)
            {
                _physicalAttackPoint.Value -= _lastStandEffect.AttackBonus;
                _magicAttackPoint.Value -= _lastStandEffect.AttackBonus;
            }

            OnHealthBelowHalf -= ActivateLastStand;
            OnHealthAboveHalf -= DeactivateLastStand;

            _lastStandEffect = null;
        }

        private void ActivateLastStand()
        {
            if (_lastStandEffect != null && !_lastStandEffect.IsActive)
            {
                _physicalAttackPoint.Value += _lastStandEffect.AttackBonus;
                _magicAttackPoint.Value += _lastStandEffect.AttackBonus;
                _lastStandEffect.IsActive = true;
                Debug.Log($"[{GetType().Name}] 최후의 저항 활성화! 공격력 +{_lastStandEffect.AttackBonus}");
            }
        }

        private void DeactivateLastStand()
        {
            if (_lastStandEffect != null && _lastStandEffect.IsActive)
            {
                _physicalAttackPoint.Value -= _lastStandEffect.AttackBonus;
                _magicAttackPoint.Value -= _lastStandEffect.AttackBonus;
                _lastStandEffect.IsActive = false;
                Debug.Log($"[{GetType().Name}] 최후의 저항 비활성화 (HP 50% 초과)");
            }
        }

        private IEnumerator LastStandDurationCoroutine(float duration)
        {
            yield return new WaitForSeconds(duration);
            RemoveLastStandEffect();
            Debug.Log($"[{GetType().Name}] 최후의 저항 지속시간 종료");
        }

        #endregion

        #region Regeneration (재생)

        /// <summary>
        /// 재생 지속시간 동안 매초 체력을 회복합니다 (전투 중에는 재생 안 됨)
        /// </summary>
        public void StartRegeneration(float duration)
        {
            if (_regenerationCoroutine != null)
            {
                StopCoroutine(_regenerationCoroutine);
            }

            _regenerationDuration = duration;
            _regenerationCoroutine = StartCoroutine(RegenerationCoroutine());
        }

        /// <summary>
        /// 재생을 즉시 중단합니다
        /// </summary>
        public void StopRegeneration()
        {
            if (_regenerationCoroutine != null)
            {
                StopCoroutine(_regenerationCoroutine);
                _regenerationCoroutine = null;
            }
        }

        private IEnumerator RegenerationCoroutine()
        {
            float elapsed = 0f;

            while (elapsed < _regenerationDuration)
            {
                yield return new WaitForSeconds(1f);
                elapsed += 1f;

                // 전투 중에는 재생 중단
                if (IsInCombat)
                {
                    continue;
                }

                // HP 회복 (최대 체력 초과 불가)
                if (_healthPoint.Value < _maxHealthPoint.Value)
                {
                    float healAmount = 5f; // 매초 5 회복
                    float newHP = Mathf.Min(_healthPoint.Value + healAmount, _maxHealthPoint.Value);
                    _healthPoint.Value = newHP;

                    Debug.Log($"[{GetType().Name}] 재생 +5 HP ({_healthPoint.Value}/{_maxHealthPoint.Value})");
                }
            }

            _regenerationCoroutine = null;
        }

        #endregion

        #region Animation

        protected void SynchronizeSpriteFlip(bool flip)
        {
            if (_isSpriteRendererSynchronizing)
            {
                return;
            }

            bool prevFlip = _spriteRenderer.flipX;

            if (flip == prevFlip)
            {
                return;
            }

            _isSpriteRendererSynchronizing = true;

            SynchronizeSpriteFlipRpc(flip);
        }

        /// <summary>
        /// SpriteRenderer의 flipX를 모든 클라이언트에서 동기화하는 RPC
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void SynchronizeSpriteFlipRpc(bool flip)
        {
            if (!(NetworkManager != null && NetworkManager.IsListening))
                return;

            _spriteRenderer.flipX = flip;
            _isSpriteRendererSynchronizing = false;
        }

        #endregion

        #region Item Event Handlers

        private void OnItemAdded(Obriren.Items.Item item, int slotIndex)
        {
            if (!IsOwner)
            {
                return;
            }

            if (!item.IsConsumable())
            {
                _itemTagController.ConsumeItem(item);

                LogCurrentStats("장착 후");
            }
        }

        private void OnItemRemoved(Obriren.Items.Item item, int slotIndex)
        {
            if (!IsOwner)
            {
                return;
            }

            if (!item.IsConsumable())
            {
                _itemTagController.RemoveItem(item);
                LogCurrentStats("해제 후");
            }
        }

        /// <summary>
        /// 소비형 아이템 사용 시 호출
        /// </summary>
        private void OnConsumableUsed(Obriren.Items.Item item)
        {
            if (!IsOwner)
            {
                return;
            }
            _itemTagController.ConsumeItem(item);
        }

        /// <summary>
        /// 액티브 아이템 사용 시 호출 (미구현)
        /// </summary>
        private void OnActiveItemUsed(Obriren.Items.Item item, int slotIndex)
        {
            if (!IsOwner)
                return;
        }
        #endregion

        #region Debug

        private void LogCurrentStats(string context)
        {
            Debug.Log($"[{GetType().Name}] === {context} 스탯 ===");
            Debug.Log($"  HP: {_healthPoint.Value}/{_maxHealthPoint.Value}");
            Debug.Log($"  Physical Attack: {_physicalAttackPoint.Value}");
            Debug.Log($"  Magic Attack: {_magicAttackPoint.Value}");
            Debug.Log($"  Move Speed: {_moveSpeed.Value}");
            Debug.Log($"  ========================");
        }
        #endregion

        #region Status
        public void SetPlayerDamageState(PlayerDamageState state)
        {
            _playerDamageState = state;
        }

        protected void RaiseOnRevive()
        {
            OnRevive?.Invoke();
        }

        protected void RaiseOnStun()
        {
            OnStunAction?.Invoke();
        }

        [Rpc(SendTo.Owner, RequireOwnership = false)]
        public void SetCanControlRpc(bool value)
        {
            if (!(NetworkManager != null && NetworkManager.IsListening))
                return;

            _canControl = value;
        }
        #endregion

        #region Action Action
        protected abstract IEnumerable<IChampionAction> GetAvailableActions();
        #endregion

        public abstract void ReviveRpc();
    }
}
