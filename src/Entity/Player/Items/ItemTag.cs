namespace Obriren.Entity.Player.Items
{
    /// <summary>
    /// The item tags by number: the value is the tag's id in the item table
    /// (<see cref="Obriren.Items.ItemTag.Id"/>), and ItemTagHandlers registers one handler a value.
    /// </summary>
    public enum ItemTag : ushort
    {
        // 특수 기능
        ActiveItem = 0,
        PassiveItem = 1,
        UsableItem = 2,
        BladeShot = 3,
        HealItem = 4,
        PurifyItem = 5,
        RevivalItem = 6,
        LastStand = 7,

        // 낙인 요소 (rarity)
        CommonMadnessItem = 8,
        UncommonMadnessItem = 9,
        RareMadnessItem = 10,
        EpicMadnessItem = 11,
        LegendaryMadnessItem = 12,

        // 각인 강도
        Inscription1 = 13,
        Inscription2 = 14,
        Inscription3 = 15,
        Inscription4 = 16,
        Inscription5 = 17,
        Inscription6 = 18,
        Inscription7 = 19,
        Inscription8 = 20,
        Inscription9 = 21,
        Inscription10 = 22,

        // 효과 요소
        ChampionAnimationItem = 23,
        IncreasePhysicalAttackPointEffect = 24,
        FlameSwordItem = 25,
        ImprintProvider = 26,
        CrossXHeal = 27,
        MultiImprintProvider = 28,
        FrostSwordItem = 29,
        IncreaseMagicAttackPointEffect = 30,
        TimeWandItem = 31,
        IncreaseMaxHealthPointEffect = 32,
        IncreaseRegenerationEffect = 33,
        IncreaseMoveSpeedEffect = 34,
        TimeMoveItem = 35,
        IncreaseCriticalRateEffect = 36,
        IncreaseUltimateDamageMultiplierEffect = 37,
        CrossXCross = 38,

        // 트리거 요소
        TriggerMadnessItem = 39,
    }
}
