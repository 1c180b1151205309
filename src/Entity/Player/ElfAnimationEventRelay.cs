using Obriren.Network;
using Obriren.UI;
using System;
using System.Net.Http.Headers;
using WebSocketSharp;
using Unity.Cinemachine;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Obriren.Entity.Player
{
    /// <summary>
    /// 하이 엘프 캐릭터의 이벤트 애니메이션 관련 기능을 수행합니다.
    /// 파티클 이펙트들은 'Prefab/Elf'폴더에 두어주세요.
    /// </summary>
    public class ElfAnimationEventRelay : MonoBehaviour
    {
        /// <summary>
        /// Looked up on a parent, so this relay must sit under an object carrying ElfChampion.
        /// </summary>
        private ElfChampion _elfChampion;

        private void Awake()
        {
            _elfChampion = GetComponentInParent<ElfChampion>();
        }

        /// <summary>
        /// 키보드 입력을 잠급니다.
        /// </summary>
        public void LockAction()
        {
            // None locks all input until an unlock event sets another SkillInterruptType.
            _elfChampion.SetAllowNextAction(SkillInterruptType.None);
        }

        /// <summary>
        /// 키보드 입력을 풉니다.
        /// </summary>
        public void UnlockAction()
        {
            _elfChampion.SetAllowNextAction(SkillInterruptType.AnyMove);
        }

        /// <summary>
        /// 스킬 입력만 풉니다.
        /// </summary>
        public void UnlockBySkill()
        {
            _elfChampion.SetAllowNextAction(SkillInterruptType.SkillOnly);
        }

        /// <summary>
        /// 회피 입력만 풉니다.
        /// </summary>
        public void UnlockByDodge()
        {
            _elfChampion.SetAllowNextAction(SkillInterruptType.DodgeOnly);
        }

        /// <summary>
        /// 반 걸음 전진합니다.
        /// </summary>
        public void FrontHalfStep()
        {
            // Step distances are halved per step: half step 0.25, one step 0.5, two steps 1, three
            // steps 1.5.
            _elfChampion.MoveFront(0.25f);
        }

        /// <summary>
        /// 한 걸음 전진합니다.
        /// </summary>
        public void FrontOneStep()
        {
            _elfChampion.MoveFront(0.5f);
        }

        /// <summary>
        /// 두 걸음 전진합니다.
        /// </summary>
        public void FrontTwoStep()
        {
            _elfChampion.MoveFront(1);
        }

        /// <summary>
        /// 세 걸음 전진합니다.
        /// </summary>
        public void FrontThreeStep()
        {
            _elfChampion.MoveFront(1.5f);
        }

        /// <summary>
        /// 지정한 경로에 있는 사운드를 소환합니다.
        /// 경로 "event:/Character/Character-sword/" 는 자동으로 추가됩니다.
        /// </summary>
        /// <param name="path">경로를 지정해 주세요.</param>
        public void PlaySound(string path)
        {
            // Animation events may pass an empty string; those play nothing.
            if (path.IsNullOrEmpty())
                return;

            // The path given by the event is relative to this prefix, e.g. "swing" becomes
            // "event:/Character/Character-sword/swing".
            AudioManager.Instance.PlayOneShot("event:/Character/Character-sword/" + path, gameObject, null!);
        }

        /// <summary>
        /// 지정한 경로에 있는 이펙트를 소환합니다.
        /// 경로 "Prefab/Elf/" 는 자동으로 추가됩니다.
        /// </summary>
        /// <param name="path">경로를 지정해 주세요.</param>
        public void CreateEffect(string path)
        {
            // Unlike PlaySound, an empty path is not filtered and is passed on as "Prefab/Elf/".
            _elfChampion.CreateEffect("Prefab/Elf/" + path);
        }

        /// <summary>
        /// 무적패턴 상태를 시작합니다.
        /// 이동은 유지됩니다.
        /// </summary>
        public void EnterInvincibleState()
        {
            _elfChampion.SetPlayerDamageState(PlayerDamageState.Invincible);
        }

        /// <summary>
        /// 슈퍼아머 상태를 시작합니다.
        /// </summary>
        public void EnterSuperArmorState()
        {
            _elfChampion.SetPlayerDamageState(PlayerDamageState.SuperArmor);
        }
        
        /// <summary>
        /// 슈퍼아머 or 무적 상태를 푼다.
        /// </summary>
        public void EnterNormalState()
        {
            _elfChampion.SetPlayerDamageState(PlayerDamageState.None);
        }

        /// <summary>
        /// 지정한 값만큼 앞으로 대쉬합니다.
        /// </summary>
        /// <param name="value">대쉬 크기값을 지정해 주세요.</param>
        public void DashMovement(float value)
        {
            _elfChampion.DashMovement(value);
        }
        
        /// <summary>
        /// 반스텝 만큼 대쉬합니다.
        /// </summary>
        public void DashHalfStep()
        {
            // Dash sizes follow the same scale as MoveFront: 0.25, 0.5 and 1.0.
            _elfChampion.DashMovement(0.25f);
        }
        
        /// <summary>
        /// 한스텝 만큼 대쉬합니다.
        /// </summary>
        public void DashOneStep()
        {
            _elfChampion.DashMovement(0.5f);
        }

        /// <summary>
        /// 두 스텝 만큼 대쉬합니다.
        /// </summary>
        public void DashTwoStep()
        {
            _elfChampion.DashMovement(1.0f);
        }
        
        /// <summary>
        /// 궁극기 발동 시 화면을 흔들리게 합니다.
        /// </summary>
        public void OnUltimateMove()
        {
            _elfChampion.OnUltimateMove();
        }

        /// <summary>
        /// 공격 타수를 초기화합니다.
        /// </summary>
        public void InitAttackStack()
        {
            _elfChampion.AttackStack = 0;
        }

        /// <summary>
        /// 무작위로 패링 이펙트를 만듭니다.
        /// </summary>
        public void CreateParryEffect()
        {
            // The int overload of Random.Range excludes its upper bound, so this picks 1, 2 or 3
            // and loads parry_vfx1 to parry_vfx3.
            var effectIndex = UnityEngine.Random.Range(1, 4);
            _elfChampion.CreateEffect($"Prefab/Elf/parry_vfx{effectIndex}");
        }

        /// <summary>
        /// 카메라 플래시 연출을 위한 이벤트 함수입니다.
        /// </summary>
        public void OnFlash()
        {
            // The flash is skipped when no UI manager exists in the scene.
            if (UiManager.Instance == null)
                return;
            
            // Only the owning client flashes its screen, so another player's attacks do not flash
            // this client's view.
            if (_elfChampion.IsOwner == false)
                return;
            
            (UiManager.Instance.SceneUI as UI.UiInGameScene).OnFlash(30, 0.1f);
        }
    }
}
