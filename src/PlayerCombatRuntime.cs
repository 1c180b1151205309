using Obriren.Entity.Player.Data;     // WeaponSO 네임스페이스
using Obriren.Entity.Player.Networks;
using UnityEngine;
using System;

public class PlayerCombatRuntime : MonoBehaviour
{
    PlayerCatalog _catalog;
    PlayerNetworkData _net;

    /* runtime 필드 */
    public WeaponData         Weapon { get; private set; }
    public ComboData  Combo  { get; private set; }
    public AbilitySet Skills { get; private set; }

    /* 외부에 알릴 OnChanged 구독 가능 */
    public event Action OnWeaponApplied;

    /// <summary>
    /// Applies the current WeaponId at once, because OnValueChanged does not fire for the initial
    /// value; Start applies it again once a client has the replicated value.
    /// </summary>
    void Awake()
    {
        _catalog = PlayerCatalog.Safe();
        _net     = GetComponent<PlayerNetworkData>();

        // 최초 값 강제 적용 (NetworkVar는 OnValueChanged가 첫 프레임엔 안 불림)
        Apply(_catalog.GetWeapon(_net.WeaponId.Value));

        // Later network changes reapply through the same path, so listeners hear every switch.
        _net.WeaponId.OnValueChanged += (_, id) =>
        {
            Apply(_catalog.GetWeapon(id));
        };
    }

    /// <summary>
    /// A client spawning this player receives the replicated WeaponId after Awake, and that
    /// initial value raises no OnValueChanged.
    /// </summary>
    void Start()
    {
        Apply(_catalog.GetWeapon(_net.WeaponId.Value));
    }

    public void Apply(WeaponData so)
    {
        // A missing weapon keeps the previous Weapon, Combo and Skills and raises no event.
        if (so == null) { Debug.LogError($"{name}: Weapon null"); return; }

        Weapon = so;
        Combo  = so.ComboData;
        Skills = so.AbilitySet;

        OnWeaponApplied?.Invoke();        // HUD·스킬버튼 갱신
    }
}
