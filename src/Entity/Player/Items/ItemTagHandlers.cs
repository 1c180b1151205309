/*
 * Registers one state-change callback per item tag on a tag controller, keyed by the tag's numeric
 * value. Each callback gets the entity, the item collection, the item, the tag with its string
 * arguments, and whether the item is being removed. The stat-changing callbacks act only on a
 * BaseChampion. They add or multiply on apply and subtract or divide on removal, so the two calls
 * cancel as long as the tag's arguments are the same both times. The revival callbacks share one
 * list created per Initialize call, so every entity served by that controller uses the same
 * pending list.
 */
using System.Collections.Generic;
using Obriren.Entity.Champions;
using Obriren.Entity.Items;
using Obriren.Items;
using UnityEngine;

namespace Obriren.Entity.Player.Items
{
    /// <summary>
    /// 아이템 태그를 처리하는 핸들러 분리 구현체
    /// </summary>
    public static class ItemTagHandlers
    {
        /// <summary>
        /// 모든 종류의 아이템 태그 핸들러를 초기화합니다.
        /// </summary>
        public static void Initialize<TNetworkEntity>(ItemTagController<TNetworkEntity> controller)
            where TNetworkEntity : BehavioralNetworkEntityBehaviour
        {
            Debug.Log("[ItemTagHandlers] 초기화 시작...");

            // === 특수 기능 태그 핸들러 ===

            // [0] ActiveItem - 액티브 아이템
            controller.AddHandler((ushort)ItemTag.ActiveItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Logs only on apply; removing an active item does nothing here.
                    if (!isRemoving)
                        Debug.Log($"[Active Item] {item.Name.Render()} 등록됨");
                }
            ));

            // [1] PassiveItem - 패시브 아이템
            controller.AddHandler((ushort)ItemTag.PassiveItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (!isRemoving)
                        Debug.Log($"[Passive Item] {item.Name.Render()} 장착됨");
                }
            ));

            // [2] UsableItem - 사용 가능 아이템
            controller.AddHandler((ushort)ItemTag.UsableItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (!isRemoving)
                        Debug.Log($"[Consumable] {item.Name.Render()} 사용 준비");
                }
            ));

            // [3] BladeShot - 칼날 발사
            controller.AddHandler((ushort)ItemTag.BladeShot, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Unlike the handlers above, this one runs on both apply and removal and picks
                    // its text from isRemoving.
                    Debug.Log($"[Blade Shot] 칼날 발사 {(isRemoving ? "비활성화" : "활성화")}");
                }
            ));

            // [4] HealItem - 회복
            controller.AddHandler((ushort)ItemTag.HealItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Healing happens once, on apply, and needs a first argument; removing the
                    // item does not take the HP back.
                    if (!isRemoving && tag.Arguments.Length > 0)
                    {
                        // Other entity types are ignored, so the heal only reaches champions.
                        if (entity is BaseChampion champion)
                        {
                            // The argument is parsed as a whole number, so a string such as "12.5"
                            // makes int.Parse throw.
                            var healAmount = int.Parse(tag.Arguments[0]);
                            var currentHP = champion.HealthPoint.Value;
                            var maxHP = champion.MaxHealthPoint.Value;

                            // Clamped to the maximum: with 90 of 100 HP and an amount of 30, HP
                            // becomes min(120, 100) = 100.
                            champion.HealthPoint.Value = Mathf.Min(currentHP + healAmount, maxHP);
                            Debug.Log($"[Heal] +{healAmount} HP 회복");
                        }
                    }
                }
            ));

            // [5] PurifyItem - 정화
            controller.AddHandler((ushort)ItemTag.PurifyItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (!isRemoving)
                    {
                        if (entity is BaseChampion champion)
                        {
                            // Sets madness to zero outright instead of subtracting, so the earlier
                            // amount is not kept and removal has nothing to restore.
                            champion.MadnessPoint.Value = 0;
                            Debug.Log("[Purify] 광기 정화");
                        }
                    }
                }
            ));

            // [6] RevivalItem - 부활
            // Revivals still waiting for a death, one per item applied, so removing an item withdraws its own.
            var pendingRevivals = new List<(Item item, System.Action revive)>();
            // Each apply adds one single-use death callback and records it with its item. Removal
            // withdraws the most recent callback recorded for an equal item.
            controller.AddHandler((ushort)ItemTag.RevivalItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Apply needs an argument and a BaseChampion; the removal branch below runs
                    // without reading any arguments.
                    if (!isRemoving && tag.Arguments.Length > 0)
                    {
                        if (entity is BaseChampion champion)
                        {
                            // The first argument is a percentage of max HP, parsed as a float.
                            var revivalPercent = float.Parse(tag.Arguments[0]);

                            // A named local function gives one delegate identity per apply. The
                            // delegate made from it compares equal when removed from OnDeath and
                            // when matched in the pending list.
                            void onDeathHandler()
                            {
                                // With max HP 200 and an argument of 50, the champion comes back
                                // at 200 * 0.5 = 100 HP. The value is computed at death time, so
                                // max HP changes made after apply are counted.
                                var reviveHP = champion.MaxHealthPoint.Value * (revivalPercent / 100f);
                                champion.HealthPoint.Value = reviveHP;
                                Debug.Log($"[Revival] {revivalPercent}% HP로 부활!");
                                champion.OnDeath -= onDeathHandler; // 1회만
                                // Dropping the entry from the pending list stops a later removal
                                // of the item from finding a callback that has already fired.
                                pendingRevivals.RemoveAll(p => p.revive == onDeathHandler);
                            }

                            // Paired with its item so that removal can find it by item.
                            pendingRevivals.Add((item, onDeathHandler));
                            champion.OnDeath += onDeathHandler;
                            Debug.Log("[Revival] 부활 준비 완료");
                        }
                    }
                    else if (isRemoving && entity is BaseChampion champion)
                    {
                        // Matches by item equality and takes the last match. With two equal items
                        // applied, removing one withdraws the newer revival and leaves the older
                        // one armed.
                        var index = pendingRevivals.FindLastIndex(p => p.item.Equals(item));
                        if (index >= 0)
                        {
                            // Unsubscribes the stored delegate and then drops its entry, so the
                            // list and the event stay in step.
                            champion.OnDeath -= pendingRevivals[index].revive;
                            pendingRevivals.RemoveAt(index);
                        }
                    }
                }
            ));

            // [7] LastStand - 마지막 저항
            controller.AddHandler((ushort)ItemTag.LastStand, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // Both arguments are optional. With none, the duration is 30 and the
                        // multiplier 10; a single argument sets only the duration.
                        var duration = tag.Arguments.Length > 0 ? float.Parse(tag.Arguments[0]) : 30f;
                        var multiplier = tag.Arguments.Length > 1 ? float.Parse(tag.Arguments[1]) : 10f;

                        // Removal clears the effect through its own call instead of reversing
                        // values, so the parsed numbers only matter on apply.
                        if (isRemoving)
                        {
                            champion.RemoveLastStandEffect();
                            Debug.Log("[Last Stand] 효과 제거");
                        }
                        else
                        {
                            // The multiplier is passed first and the duration second, the reverse
                            // of the argument order.
                            champion.SetLastStandEffect(multiplier, duration);
                            Debug.Log("[Last Stand] 설정 완료");
                        }
                    }
                }
            ));

            // === 낙인 요소 태그 핸들러 ===

            // [8] CommonMadnessItem - 일반 광기
            controller.AddHandler((ushort)ItemTag.CommonMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // A fixed 10, with no arguments read. Apply adds and removal subtracts the
                        // same amount, so apply followed by removal leaves madness where it was.
                        var value = 10f;

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Common Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Common Item] 광기 +{value}");
                        }
                    }
                }
            ));

            // [9] UncommonMadnessItem - 고급 광기
            controller.AddHandler((ushort)ItemTag.UncommonMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // Same add and subtract pattern as the common tier, with 20.
                        var value = 20f;

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Uncommon Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Uncommon Item] 광기 +{value}");
                        }
                    }
                }
            ));

            // [10] RareMadnessItem - 희귀 광기
            controller.AddHandler((ushort)ItemTag.RareMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // Same pattern, with 30.
                        var value = 30f;

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Rare Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Rare Item] 광기 +{value}");
                        }
                    }
                }
            ));

            // [11] EpicMadnessItem - 에픽 광기
            controller.AddHandler((ushort)ItemTag.EpicMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // Same pattern, with 45.
                        var value = 45f;

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Epic Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Epic Item] 광기 +{value}");
                        }
                    }
                }
            ));

            // [12] LegendaryMadnessItem - 전설 광기
            controller.AddHandler((ushort)ItemTag.LegendaryMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // Same pattern, with 50.
                        var value = 50f;

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Legendary Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Legendary Item] 광기 +{value}");
                        }
                    }
                }
            ));

            // [13-22] 각인 강도 태그 핸들러 (inscription 강도 아이템)
            for (ushort i = (ushort)ItemTag.Inscription1; i <= (ushort)ItemTag.Inscription10; i++)
            {
                // Each value from Inscription1 to Inscription10 inclusive gets its own handler
                // instance, so every numeric tag value in that range is registered.
                controller.AddHandler(i, new ItemTagHandler<TNetworkEntity>(
                    onStateChanged: (entity, collection, item, tag, isRemoving) =>
                    {
                        Debug.Log($"[Imprint] 각인 시스템 미구현");
                    }
                ));
            }

            // === 효과 요소 태그 핸들러 ===

            // [23] ChampionAnimationItem - 애니메이션 변경
            controller.AddHandler((ushort)ItemTag.ChampionAnimationItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Animation] 애니메이션 변경 {(isRemoving ? "제거" : "적용")}");
                }
            ));

            // [24] IncreasePhysicalAttackPointEffect - 물리 공격력 증가
            controller.AddHandler((ushort)ItemTag.IncreasePhysicalAttackPointEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Without an argument or a BaseChampion, the call does nothing on both apply
                    // and removal.
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // The argument is a flat amount added to the stat, not a percentage.
                        var value = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            champion.PhysicalAttackPoint.Value -= value;
                            Debug.Log($"[Physical Attack] -{value}");
                        }
                        else
                        {
                            champion.PhysicalAttackPoint.Value += value;
                            Debug.Log($"[Physical Attack] +{value}");
                        }
                    }
                }
            ));

            // [25] FlameSwordItem - 화염검
            controller.AddHandler((ushort)ItemTag.FlameSwordItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Flame Sword] 화염검 이펙트 {(isRemoving ? "제거" : "적용")}");
                }
            ));

            // [26] ImprintProvider - 각인 제공
            controller.AddHandler((ushort)ItemTag.ImprintProvider, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Imprint Provider] 각인 시스템 미구현");
                }
            ));

            // [27] CrossXHeal - 치유 + 광기
            controller.AddHandler((ushort)ItemTag.CrossXHeal, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    // Acts only on apply; removal takes back neither the healing nor the madness.
                    if (!isRemoving)
                    {
                        if (entity is BaseChampion champion)
                        {
                            // Falls back to 40 when there is no argument, and is parsed as a
                            // float, unlike HealItem's integer parse.
                            var healAmount = tag.Arguments.Length > 0 ? float.Parse(tag.Arguments[0]) : 40f;

                            // 치유 적용
                            var currentHP = champion.HealthPoint.Value;
                            var maxHP = champion.MaxHealthPoint.Value;
                            // Same clamp as HealItem: at 80 of 100 HP a heal of 40 gives 100, not
                            // 120.
                            champion.HealthPoint.Value = Mathf.Min(currentHP + healAmount, maxHP);

                            // 광기 증가
                            var madness = 50f;
                            // Madness is added after healing with a fixed 50 and is not capped
                            // here.
                            champion.MadnessPoint.Value += madness;

                            Debug.Log($"[Cross XHeal] +{healAmount} HP, +{madness} 광기");
                        }
                    }
                }
            ));

            // [28] MultiImprintProvider - 다중 각인 제공
            controller.AddHandler((ushort)ItemTag.MultiImprintProvider, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Multi Imprint] 각인 시스템 미구현");
                }
            ));

            // [29] FrostSwordItem - 빙결검
            controller.AddHandler((ushort)ItemTag.FrostSwordItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Frost Sword] 빙결검 이펙트 {(isRemoving ? "제거" : "적용")}");
                }
            ));

            // [30] IncreaseMagicAttackPointEffect - 마법 공격력 증가
            controller.AddHandler((ushort)ItemTag.IncreaseMagicAttackPointEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // Flat amount, the same as the physical attack handler, applied to
                        // MagicAttackPoint.
                        var value = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            champion.MagicAttackPoint.Value -= value;
                            Debug.Log($"[Magic Attack] -{value}");
                        }
                        else
                        {
                            champion.MagicAttackPoint.Value += value;
                            Debug.Log($"[Magic Attack] +{value}");
                        }
                    }
                }
            ));

            // [31] TimeWandItem - 시간 완드
            controller.AddHandler((ushort)ItemTag.TimeWandItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Time Wand] 시간 완드 이펙트 {(isRemoving ? "제거" : "적용")}");
                }
            ));

            // [32] IncreaseMaxHealthPointEffect - 최대 HP 증가
            controller.AddHandler((ushort)ItemTag.IncreaseMaxHealthPointEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        var value = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            // The maximum drops first so the check below compares against the new
                            // value. At 120 of 150 HP with a value of 50, the maximum becomes 100
                            // and HP is then cut to 100.
                            champion.MaxHealthPoint.Value -= value;
                            if (champion.HealthPoint.Value > champion.MaxHealthPoint.Value)
                            {
                                champion.HealthPoint.Value = champion.MaxHealthPoint.Value;
                            }
                            Debug.Log($"[Max HP] -{value}");
                        }
                        else
                        {
                            // Raising the maximum does not raise current HP; any gain on purchase
                            // goes through ApplyInitialHealthBoost below.
                            champion.MaxHealthPoint.Value += value;
                            Debug.Log($"[Max HP] +{value}");

                            // 초기 구매 시 체력 회복 (한 번만 적용)
                            if (collection != null)
                            {
                                // 마지막으로 추가된 아이템의 instanceId를 사용
                                var lastItemInstanceId = collection.LastAddedItemInstanceId;
                                // The instance ID comes from the collection's most recently added
                                // item, not from the item argument. With a null collection, no
                                // boost is applied.
                                champion.ApplyInitialHealthBoost(lastItemInstanceId, value);
                            }
                        }
                    }
                }
            ));

            // [33] IncreaseRegenerationEffect - 재생 효과
            controller.AddHandler((ushort)ItemTag.IncreaseRegenerationEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // The first argument is passed straight to StartRegeneration as its rate.
                        var perSecond = float.Parse(tag.Arguments[0]);

                        // Removal stops regeneration entirely instead of subtracting this item's
                        // rate, so it also ends regeneration started by other sources.
                        if (isRemoving)
                        {
                            // 재생 효과 제거
                            champion.StopRegeneration();
                            Debug.Log($"[Regeneration] 재생 중지");
                        }
                        else
                        {
                            // 재생 효과 시작
                            champion.StartRegeneration(perSecond);
                            Debug.Log($"[Regeneration] 재생 시작 ({perSecond}초)");
                        }
                    }
                }
            ));

            // [34] IncreaseMoveSpeedEffect - 이동 속도 증가
            controller.AddHandler((ushort)ItemTag.IncreaseMoveSpeedEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        var value = float.Parse(tag.Arguments[0]);
                        // The argument is a percentage turned into a fraction: 20 adds 0.2 to
                        // MoveSpeed, and removal subtracts the same 0.2.
                        var multiplier = value * 0.01f;

                        if (isRemoving)
                        {
                            champion.MoveSpeed.Value -= multiplier;
                            Debug.Log($"[Move Speed] -{value}");
                        }
                        else
                        {
                            champion.MoveSpeed.Value += multiplier;
                            Debug.Log($"[Move Speed] +{value}");
                        }
                    }
                }
            ));

            // [35] TimeMoveItem - 시간 이동
            controller.AddHandler((ushort)ItemTag.TimeMoveItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    Debug.Log($"[Time Move] 시간 이동 이펙트 {(isRemoving ? "제거" : "적용")}");
                }
            ));

            // [36] IncreaseCriticalRateEffect - 치명타 확률 증가
            controller.AddHandler((ushort)ItemTag.IncreaseCriticalRateEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // Added as given, with no conversion: an argument of 5 raises CriticalRate
                        // by 5.
                        var value = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            champion.CriticalRate.Value -= value;
                            Debug.Log($"[Critical Rate] -{value}%");
                        }
                        else
                        {
                            champion.CriticalRate.Value += value;
                            Debug.Log($"[Critical Rate] +{value}%");
                        }
                    }
                }
            ));

            // [37] IncreaseUltimateDamageMultiplierEffect - 궁극기 피해 배율 증가
            controller.AddHandler((ushort)ItemTag.IncreaseUltimateDamageMultiplierEffect, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // Multiplicative. From 1.0, applying 1.5 gives 1.5 and removal divides
                        // back to 1.0. Two items of 1.5 give 2.25 and can be removed in either
                        // order.
                        var value = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            champion.UltimateDamageMultiplier.Value /= value;
                            Debug.Log($"[Ultimate Damage] ÷{value}");
                        }
                        else
                        {
                            champion.UltimateDamageMultiplier.Value *= value;
                            Debug.Log($"[Ultimate Damage] x{value}");
                        }
                    }
                }
            ));

            // [38] CrossXCross - 증가+감소 효과
            controller.AddHandler((ushort)ItemTag.CrossXCross, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (tag.Arguments.Length > 0 && entity is BaseChampion champion)
                    {
                        // Unlike the fixed-tier madness handlers, the amount comes from the first
                        // argument.
                        var madnessValue = float.Parse(tag.Arguments[0]);

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= madnessValue;
                            Debug.Log($"[CrossXCross] 광기 -{madnessValue}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += madnessValue;
                            Debug.Log($"[CrossXCross] 광기 +{madnessValue}");
                        }
                    }
                }
            ));

            // === 트리거 요소 태그 핸들러 ===

            // [39] TriggerMadnessItem - 광기 트리거
            controller.AddHandler((ushort)ItemTag.TriggerMadnessItem, new ItemTagHandler<TNetworkEntity>(
                onStateChanged: (entity, collection, item, tag, isRemoving) =>
                {
                    if (entity is BaseChampion champion)
                    {
                        // A fixed 50 with no argument read, added on apply and subtracted on
                        // removal.
                        var value = 50f; // 기본값

                        if (isRemoving)
                        {
                            champion.MadnessPoint.Value -= value;
                            Debug.Log($"[Common Item] 광기 -{value}");
                        }
                        else
                        {
                            champion.MadnessPoint.Value += value;
                            Debug.Log($"[Common Item] 광기 +{value}");
                        }
                    }
                }
            ));

            Debug.Log("[ItemTagHandlers] 초기화 완료");
        }
    }
}
