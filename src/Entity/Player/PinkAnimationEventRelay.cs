/*
 * Relays animation events from a child object to the PinkChampion found among this object's
 * parents, which is cached in Awake and used by every other method except PlaySound. Each public
 * method forwards one fixed call, covering action-unlock windows, forward and dash movement,
 * damage states, sounds, effects, the attack stack and a screen flash.
 */
using UnityEngine;
using WebSocketSharp;
using Obriren.UI;

namespace Obriren.Entity.Player
{
    public class PinkAnimationEventRelay : MonoBehaviour
    {
        /// <summary>
        /// Stays null if neither this object nor any ancestor has a PinkChampion, and every event
        /// that uses it then throws.
        /// </summary>
        PinkChampion _pinkChampion;

        void Awake()
        {
            _pinkChampion = GetComponentInParent<PinkChampion>();
        }

        public void LockAction()
        {
            _pinkChampion.SetAllowNextAction(SkillInterruptType.None);
        }

        public void UnlockAction()
        {
            _pinkChampion.SetAllowNextAction(SkillInterruptType.AnyMove);
        }

        public void UnlockBySkill()
        {
            _pinkChampion.SetAllowNextAction(SkillInterruptType.SkillOnly);
        }

        public void UnlockByDodge()
        {
            _pinkChampion.SetAllowNextAction(SkillInterruptType.DodgeOnly);
        }
        /// <summary>
        /// Each step is 0.5 units, so half, one, two and three steps pass 0.25, 0.5, 1.0 and 1.5 to
        /// MoveFront.
        /// </summary>
        public void FrontHalfStep()
        {
            _pinkChampion.MoveFront(0.25f);
        }

        public void FrontOneStep()
        {
            _pinkChampion.MoveFront(0.5f);
        }

        public void FrontTwoStep()
        {
            _pinkChampion.MoveFront(1.0f);
        }

        public void FrontThreeStep()
        {
            _pinkChampion.MoveFront(1.5f);
        }

        /// <summary>
        /// A null or empty path plays nothing; otherwise "Swing" becomes
        /// "event:/Character/Character-pink/Swing" and plays at this object.
        /// </summary>
        public void PlaySound(string path)
        {
            if (path.IsNullOrEmpty())
                return;

            AudioManager.Instance.PlayOneShot($"event:/Character/Character-pink/{path}", gameObject, null);
        }

        /// <summary>
        /// The path is not checked, so an empty one still becomes "Prefab/Pink/".
        /// </summary>
        public void CreateEffect(string path)
        {
            _pinkChampion.CreateEffect($"Prefab/Pink/{path}");
        }

        public void EnterInvincibleState()
        {
            _pinkChampion.SetPlayerDamageState(PlayerDamageState.Invincible);
        }

        public void EnterSuperArmorState()
        {
            _pinkChampion.SetPlayerDamageState(PlayerDamageState.SuperArmor);
        }

        public void EnterNormalState()
        {
            _pinkChampion.SetPlayerDamageState(PlayerDamageState.None);
        }

        public void DashMovement(float value)
        {
            _pinkChampion.DashMovement(value);
        }

        /// <summary>
        /// Uses the same 0.5-units-per-step scale as the Front methods; DashMovement takes any
        /// other distance directly.
        /// </summary>
        public void DashHalfStep()
        {
            _pinkChampion.DashMovement(0.25f);
        }

        public void DashOneStep()
        {
            _pinkChampion.DashMovement(0.5f);
        }

        public void DashTwoStep()
        {
            _pinkChampion.DashMovement(1.0f);
        }

        public void InitAttackStack()
        {
            _pinkChampion.AttackStack = 0;
        }

        /// <summary>
        /// The flash is skipped when no UiManager exists and on clients that do not own this
        /// champion.
        /// </summary>
        public void OnFlash()
        {
            if (UiManager.Instance == null) return;
            if (_pinkChampion.IsOwner == false) return;
            (UiManager.Instance.SceneUI as UiInGameScene).OnFlash(50.0f, 0.15f);
        }
    }
}
