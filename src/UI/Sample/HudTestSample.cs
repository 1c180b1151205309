/*
 * Test harness that drives a UiInGameScene HUD from buttons and a dropdown. Start fills the
 * dropdown with Character enum names and hooks all three controls. Ultimate clicks start a
 * coroutine that reports the remaining cooldown fraction to the HUD each frame and blocks reuse
 * until it ends. Damage clicks lower the local HP and push the new fraction to the HP bar.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.UI.Sample
{
    public class HudTestSample : MonoBehaviour
    {
        #region SerializedField

        [SerializeField] private Button _useUltimate;
        [SerializeField] private Button _takeDamage;
        [SerializeField] private Dropdown _selectCharacter;
        [SerializeField] private UiInGameScene _hud;

        [SerializeField] private float _ultimateCooldown = 5.0f;
        [SerializeField] private int _maxHp = 100;

        #endregion SerializedField

        #region Private
        private int _currentHp;
        /// <summary>
        /// True from the click until the coroutine loop ends; while it is true, further ultimate
        /// clicks are rejected.
        /// </summary>
        private bool _isUltimateOnCooldown;
        private Coroutine _cooldownCoroutine;
        #endregion Private

        #region bind
        private void Start()
        {
            _currentHp = _maxHp;
            _selectCharacter.ClearOptions();
            var list = System.Enum.GetNames(typeof(Character)).ToList();
            _selectCharacter.AddOptions(list);
            // Index 0 is set and shown before the listener is added, so this initial choice does
            // not call OnCharacterSelected.
            _selectCharacter.value = 0;
            _selectCharacter.RefreshShownValue();
            _selectCharacter.onValueChanged.AddListener(OnCharacterSelected);

            _useUltimate.onClick.AddListener(OnUseUltimateClicked);
            _takeDamage.onClick.AddListener(OnTakeDamageClicked);
        }

        private void OnCharacterSelected(int index)
        {
            // Option i is cast straight to enum value i, which only lines up when Character values
            // run 0, 1, 2 in order.
            var character = (Character)index;
            _hud.UpdateCharacterUi(character);
        }

        #endregion bind

        private void OnUseUltimateClicked()
        {
            if (_isUltimateOnCooldown)
            {
                Debug.Log("[Ultimate] 아직 쿨타임입니다!");
                return;
            }

            _isUltimateOnCooldown = true;

            if (_cooldownCoroutine != null)
                StopCoroutine(_cooldownCoroutine);

            _cooldownCoroutine = StartCoroutine(UltimateCooldownCoroutine());
        }

        private IEnumerator UltimateCooldownCoroutine()
        {
            float elapsed = 0f;
            _hud.OnUltimateUsed();

            while (elapsed < _ultimateCooldown)
            {
                elapsed += Time.deltaTime;
                // Remaining fraction from 1 down to 0; with a 5 second cooldown and 1.25 seconds
                // elapsed, (5 - 1.25) / 5 = 0.75.
                float remaining = Mathf.Clamp01((_ultimateCooldown - elapsed) / _ultimateCooldown);
                _hud.UpdateCooldownUI(SkillType.R, remaining);
                yield return null;
            }

            // Cleared only after the loop ends, so the next click is accepted once the final 0 has
            // been sent.
            _isUltimateOnCooldown = false;
        }

        private void OnTakeDamageClicked()
        {
            const int damage = 5;
            // Clamped at 0; from 100 HP each click removes 5, so the bar gets 0.95, then 0.9, and
            // so on down to 0.
            _currentHp = Mathf.Max(_currentHp - damage, 0);

            // The float cast keeps the fraction from being rounded down to 0 by integer division.
            _hud.UpdateHpBar((float)_currentHp / _maxHp);
            _hud.HitOverlayActive();
        }
    }
}
