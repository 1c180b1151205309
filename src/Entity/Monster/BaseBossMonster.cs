/*
 * Adds a networked stagger meter to boss monsters. Only the server applies hits, lowering health
 * and stagger. Through the handler subscribed in Start, the server reacts to each stagger drop by
 * starting a coroutine that refills stagger to the profile value after StaggerRecoveryDuration
 * seconds. When stagger reaches zero, the boss plays its hit action. On spawn, the boss binds
 * itself to the in-game scene UI when that scene is active.
 */
using System.Collections;
using Obriren.Data;
using Obriren.Entity.Monster;
using Obriren.Network;
using Obriren.UI;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Obriren.Entity.Monster
{
    /// <summary>
    /// Base class for all boss monsters, strictly typed with BossMonsterProfile.
    /// </summary>
    public abstract class BaseBossMonster : BaseBossMonster<BossMonsterProfile>
    {
    }

    /// <summary>
    /// Base class for all boss monsters with a generic profile.
    /// </summary>
    /// <typeparam name="TProfile">The type of the monster profile, must inherit from BossMonsterProfile.</typeparam>
    public abstract class BaseBossMonster<TProfile> : BaseMonster<TProfile>, IBossMonster<TProfile>
        where TProfile : BossMonsterProfile
    {
        // Keep an explicit implementation to satisfy IBossMonster
        BossMonsterProfile IBossMonster.Profile => Profile;

        /// <summary>
        /// Damage can push stagger below zero, so any value at or under zero counts as staggered.
        /// </summary>
        public bool InStagger => StaggerPoint <= 0;
        public float StaggerPoint
        {
            get => _staggerPoint.Value;
            set => _staggerPoint.Value = value;
        }

        public float StaggerRecoveryDuration
        {
            get => _staggerRecoveryDuration.Value;
            set => _staggerRecoveryDuration.Value = value;
        }

        /// <summary>
        /// Forwards subscriptions to the stagger network variable, so handlers get the previous and
        /// new value on each change.
        /// </summary>
        public event NetworkVariable<float>.OnValueChangedDelegate OnStaggerPointChange
        {
            add => _staggerPoint.OnValueChanged += value;
            remove => _staggerPoint.OnValueChanged -= value;
        }

        [SerializeField] private NetworkVariable<float> _staggerPoint;
        [SerializeField] private NetworkVariable<float> _staggerRecoveryDuration;
        private Coroutine _staggerRecoveryCoroutine;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            // Init GameScene UI
            if (UiManager.Instance)
                if (UiManager.Instance.SceneUI is UiInGameScene uiInGameScene)
                    uiInGameScene.BindBoss(this);
        }

        protected override void Awake()
        {
            base.Awake();
            // Both variables start from the profile values and are created in Awake, which runs
            // before OnNetworkSpawn.
            _staggerPoint = NetworkVariableProvider.CreateEveryoneReadonly(Profile.StaggerPoint);
            _staggerRecoveryDuration = NetworkVariableProvider.CreateEveryoneReadonly(Profile.StaggerRecoveryDuration);
        }

        // safe side by using start over awake
        protected virtual void Start()
        {
            if (IsServer)
                OnStaggerPointChange += OnStaggerPointChanged;
        }

        // Applying damage from server
        protected override void OnAttackDataReceived(AttackData attackData)
        {
            if (!IsServer) return;

            // An attack carrying this object's own id releases the hit lock, whatever its targets.
            if (attackData.EntityId == NetworkObjectId) UnlockHitLock();
            if (attackData.Targets.HasFlag(AttackTargets.Monster))
            {
                Debug.LogFormat("{0} received attack data: {1}", gameObject.name, attackData.Damage);

                // Health drops by the damage rounded up, and stagger by the damage times the
                // coefficient: 12.3 damage at coefficient 0.5 costs 13 health and 6.15 stagger.
                HealthPoint -= (int)Mathf.Ceil(attackData.Damage);
                StaggerPoint -= attackData.Damage * attackData.StaggerCoefficient;

                if (!string.IsNullOrEmpty(attackData.HitEffectSoundPath))
                    SynchronizeHitEffectSoundRpc(attackData.HitEffectSoundPath);

                SpawnHitVfxEffectsRpc(attackData);
            }
        }

        protected virtual void OnStaggerPointChanged(float previousValue, float newValue)
        {
            if (!IsServer) return;

            // Rises return here, including the refill from StaggerRecoveryProgress, so the refill
            // never restarts the timer.
            if (newValue - previousValue >= 0) return;

            // While stagger is above zero, each hit restarts the recovery timer. Once stagger is
            // broken, the running timer is kept and only the hit action plays, unless the boss is
            // hit-locked.
            if (_staggerRecoveryCoroutine != null && !InStagger)
            {
                Debug.Log("Refresh stagger recovery");
                StopCoroutine(_staggerRecoveryCoroutine);
                _staggerRecoveryCoroutine = null;
            }
            else if (InStagger && !IsHitLocked) SafeUpdateAction("HIT");

            if (_staggerRecoveryCoroutine == null)
            {
                Debug.Log("Start Stagger"); // Visual feedback of monster staggered
                _staggerRecoveryCoroutine = StartCoroutine(StaggerRecoveryProgress());
            }
        }

        private IEnumerator StaggerRecoveryProgress()
        {
            yield return new WaitForSeconds(StaggerRecoveryDuration);
            StaggerPoint = Profile.StaggerPoint;  // restored by ValueChange
            _staggerRecoveryCoroutine = null;
        }
    }
}
