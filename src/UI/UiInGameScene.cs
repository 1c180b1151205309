/*
 * Drives the in-game HUD: health, shield, stun, boss and party bars, skill cooldowns, gold and
 * ether counters, item slots with hover tooltips, and screen hit and flash effects. Init must
 * finish first, because it binds the enum-keyed images, texts, objects and animators that every
 * other method fetches through Get, GetImage, GetText and GetObject. It also starts a coroutine
 * that waits for the locally owned inventory and subscribes to its hold-progress and removal
 * events. Item slots share one numbering: slot 0 is the consumable and slots 1 to 3 map to
 * _equipmentItems[0..2]. The hover tooltips read these arrays and fields when the pointer enters
 * an icon, not when the icon is bound.
 */
using DG.Tweening;
using Obriren.Definitions;
using Obriren.Entity.Items;
using Obriren.Entity.Monster;
using Obriren.Items;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiInGameScene : UiScene
    {
        /// <summary>
        /// Keys for GetImage. The Consumable pair is slot 0 of UpdateItemDropProgress, and each
        /// ItemIcon/ItemCooldownIcon pair N is equipment slot N.
        /// </summary>
        private enum ImageList
        {
            HitOverlay,
            ConsumableItemIcon,
            ConsumableCooldownIcon,
            
            HpBarImage,
            ShieldBarImage,

            MouseRSkillIcon,
            MouseRSkillCooldownImage,

            ShiftSkillIcon,
            ShiftSkillCooldownImage,

            ItemIcon1,
            ItemCooldownIcon1,
            ItemIcon2,
            ItemCooldownIcon2,
            ItemIcon3,
            ItemCooldownIcon3,

            CrossGaugeImage,
            UltimateGuage,

            BossHpBarImage,
            BossHpBarFrameImage,
            
            StunBarImage,

            FlashImage
        }
        
        /// <summary>
        /// The single tooltip child, fetched by this key in Init, ShowItemInfo and DisableItemInfo.
        /// </summary>
        enum ItemInfo
        {
            UiItemInfoItem
        }

        private enum GameObjectList
        {
            ItemTagContents,
            PartyHpBarContents
        }

        private enum TextList
        {
            GoldText,
            EtherText,
            BossNameText,
            
            MouseRSkillCooldownText,
            ShiftSkillCooldownText,
        }

        private enum AnimatorList
        {
            UltimateIcon
        }

        // <PlayerNickname, UiPartyMemberItem>
        private Dictionary<string, UiPartyMemberItem> _partyMemberItems = new Dictionary<string, UiPartyMemberItem>();
        /// <summary>
        /// Item tag rows keyed by tag name, so repeated calls with the same name update one row
        /// instead of adding another.
        /// </summary>
        private Dictionary<string, UiItemTagItem> _itemTagItems = new Dictionary<string, UiItemTagItem>();
        /// <summary>
        /// Handle of the running hit-overlay coroutine, kept so a new hit can stop it before
        /// starting again.
        /// </summary>
        private Coroutine _hitOverlayCoroutine;
        private readonly float _hitOverlayDuration = 0.2f;
        /// <summary>
        /// Equipment items for slots 1 to 3, stored at index slot minus one. A null entry makes the
        /// hover tooltip hide instead of show.
        /// </summary>
        private Item[] _equipmentItems = new Item[3];
        
        
        /// <summary>
        /// The current consumable, read by the consumable icon's hover handler. It is null when no
        /// consumable is shown.
        /// </summary>
        private Item _consumableItem;

        /// <summary>
        /// Returns false without binding anything if the base Init fails, so callers must not use
        /// the HUD in that case.
        /// </summary>
        public override async Task<bool> Init()
        {
            if (!await base.Init())
                return false;

            BindImage(typeof(ImageList));
            BindObject(typeof(GameObjectList));
            Bind<UiItemInfoItem>(typeof(ItemInfo));
            BindText(typeof(TextList));
            Bind<Animator>(typeof(AnimatorList));

            // The tooltip is initialised and then hidden, so it only appears once a hover handler
            // activates it.
            await Get<UiItemInfoItem>(ItemInfo.UiItemInfoItem).Init();
            Get<UiItemInfoItem>(ItemInfo.UiItemInfoItem).gameObject.SetActive(false);
            
            // Inventory events are bound through a coroutine because the owned inventory object
            // may not exist yet when the HUD starts.
            StartCoroutine(BindInventoryWhenAvailable());
            
            // The lambda reads _consumableItem when the pointer enters, so it always shows the
            // latest consumable set by UpdateConsumableItem.
            GetImage(ImageList.ConsumableItemIcon).BindEvent(() =>
            {
                ShowItemInfo(_consumableItem, GetImage(ImageList.ConsumableItemIcon).GetComponent<RectTransform>());
            }, type: UiEvent.PointerEnter);
            
            GetImage(ImageList.ConsumableItemIcon).BindEvent(DisableItemInfo,
                type: UiEvent.PointerExit);
            GetImage(ImageList.ConsumableItemIcon).gameObject.SetActive(false);
            
            GetImage(ImageList.ConsumableCooldownIcon).fillAmount = 0f; 
            // The three equipment icons repeat one pattern: show the tooltip for their array entry
            // on enter, hide it on exit, start hidden with an empty progress fill.
            var itemIcon1 = GetImage(ImageList.ItemIcon1);
            itemIcon1.BindEvent(
                () =>
                {
                    ShowItemInfo(_equipmentItems[0], itemIcon1.GetComponent<RectTransform>());
                },
                type: UiEvent.PointerEnter);

            itemIcon1.BindEvent(
                DisableItemInfo,
                type: UiEvent.PointerExit);
            
            itemIcon1.gameObject.SetActive(false);
            GetImage(ImageList.ItemCooldownIcon1).fillAmount = 0f;
            
            var itemIcon2 = GetImage(ImageList.ItemIcon2);
            itemIcon2.BindEvent(
                () =>
                {
                    ShowItemInfo(_equipmentItems[1], itemIcon2.GetComponent<RectTransform>());
                },
                type: UiEvent.PointerEnter);

            itemIcon2.BindEvent(
                DisableItemInfo,
                type: UiEvent.PointerExit);
            
            itemIcon2.gameObject.SetActive(false);
            GetImage(ImageList.ItemCooldownIcon2).fillAmount = 0f;
            
            var itemIcon3 = GetImage(ImageList.ItemIcon3);
            itemIcon3.BindEvent(
                () =>
                {
                    ShowItemInfo(_equipmentItems[2], itemIcon3.GetComponent<RectTransform>());
                },
                type: UiEvent.PointerEnter);

            itemIcon3.BindEvent(
                DisableItemInfo,
                type: UiEvent.PointerExit);
            
            itemIcon3.gameObject.SetActive(false);
            GetImage(ImageList.ItemCooldownIcon3).fillAmount = 0f;
            
            
            GetImage(ImageList.HitOverlay).gameObject.SetActive(false);
            GetImage(ImageList.BossHpBarFrameImage).gameObject.SetActive(false);
            
            GetText(TextList.MouseRSkillCooldownText).gameObject.SetActive(false);
            GetText(TextList.ShiftSkillCooldownText).gameObject.SetActive(false);
            
            GetImage(ImageList.FlashImage).gameObject.SetActive(false);
            
            GetImage(ImageList.StunBarImage).fillAmount = 0f;
            
            // Clears every equipment entry so a hover before the first AddItemToList finds null
            // and hides the tooltip.
            Array.Clear(_equipmentItems, 0, _equipmentItems.Length);
            
            return true;
        }

        /// <summary>
        /// Each frame, scans all inventory objects for the one whose IsOwner is true. If none is
        /// found it yields one frame and tries again, so it can wait any number of frames. Once
        /// found, it binds the events a single time and ends.
        /// </summary>
        private IEnumerator BindInventoryWhenAvailable()
        {
            PlayerItemCollectionExtended playerInventory = null;
            while (playerInventory == null)
            {
                foreach (var item in FindObjectsByType<PlayerItemCollectionExtended>(FindObjectsSortMode.None))
                {
                    if (item.IsOwner)
                    {
                        playerInventory = item;
                        break;
                    }
                }

                if (playerInventory == null)
                    yield return null;
            }

            BindPlayerInventoryEvents(playerInventory);
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this more than once leaves
        /// exactly one subscription per event. A null inventory is ignored.
        /// </summary>
        public void BindPlayerInventoryEvents(PlayerItemCollectionExtended playerInventory)
        {
            if (playerInventory != null)
            {
                playerInventory.OnItemHoldProgressUpdated -= UpdateItemDropProgress;
                playerInventory.OnItemHoldProgressUpdated += UpdateItemDropProgress;

                playerInventory.OnItemRemovedFromSlot -= HandleItemRemovedFromSlot;
                playerInventory.OnItemRemovedFromSlot += HandleItemRemovedFromSlot;
            }
        }
        
        /// <summary>
        /// Closes the tooltip whenever the inventory reports a removal, so it never describes an
        /// item that has left its slot.
        /// </summary>
        private void HandleItemRemovedFromSlot(Item item, int slotIndex)
        {
            DisableItemInfo();
        }

        /// <summary>
        /// A null item hides the tooltip and returns. Otherwise it fills in the rendered name and
        /// built description, then places the tooltip 210 units above the icon's anchored position.
        /// For example, an icon at (120, 40) puts the tooltip at (120, 250).
        /// </summary>
        private void ShowItemInfo(Item item, RectTransform iconTransform)
        {
            var itemInfoUI = Get<UiItemInfoItem>(ItemInfo.UiItemInfoItem);
            
            if (item == null)
            {
                itemInfoUI.gameObject.SetActive(false);
                return;
            }

            string name = item.Name.Render();
            string descriptionRaw = ItemDescriptionBuilder.Build(item);

            itemInfoUI.SetItemInfo(name, descriptionRaw);

            var rect = itemInfoUI.GetComponent<RectTransform>();
            var pos = iconTransform.anchoredPosition;
            pos.y += 210f;
            rect.anchoredPosition = pos;

            Debug.Log("[Hover-Enter] " + name);
            itemInfoUI.gameObject.SetActive(true);
        }

        private void DisableItemInfo()
        {
            Debug.Log("[Hover-Exit]");
            Get<UiItemInfoItem>(ItemInfo.UiItemInfoItem).gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Stopping the previous coroutine matters: without it, an earlier hit's timer would hide
        /// the overlay partway through a newer hit's display.
        /// </summary>
        public void HitOverlayActive()
        {
            if (_hitOverlayCoroutine != null)
                StopCoroutine(_hitOverlayCoroutine);

            _hitOverlayCoroutine = StartCoroutine(HitOverlayCoroutine());
        }

        /// <summary>
        /// Shows the hit overlay for _hitOverlayDuration (0.2 seconds), then hides it again.
        /// </summary>
        private IEnumerator HitOverlayCoroutine()
        {
            GetImage(ImageList.HitOverlay).gameObject.SetActive(true);

            yield return new WaitForSeconds(_hitOverlayDuration);

            GetImage(ImageList.HitOverlay).gameObject.SetActive(false);
        }

        /// <summary>
        /// Sets the fill directly. The value is expected in the 0 to 1 range that Image.fillAmount
        /// uses.
        /// </summary>
        public void UpdateHpBar(float value)
        {
            GetImage(ImageList.HpBarImage).fillAmount = value;
        }
        
        public void UpdateShieldBar(float value)
        {
            GetImage(ImageList.ShieldBarImage).fillAmount = value;
        }
        
        public void UpdateStunBar(float value)
        {
            GetImage(ImageList.StunBarImage).fillAmount = value;
        }
        
        /// <summary>
        /// Loads both skill sprites from a path built from the character enum's name. If either
        /// sprite is missing, it logs an error and returns before any icon or animator changes, so
        /// the HUD keeps its previous character. On success, the animator's Character integer is
        /// set before the Init trigger, so the trigger runs with the new character.
        /// </summary>
        public void UpdateCharacterUi(Character playerCharacter)
        {
            var mouseRIcon = Resources.Load<Sprite>($"UI/SkillIcon/{playerCharacter}/Mouse_R_None");
            var shiftIcon = Resources.Load<Sprite>($"UI/SkillIcon/{playerCharacter}/Shift_L_None");
            
            if (mouseRIcon == null || shiftIcon == null)
            {
                Debug.LogError($"Skill icons not found for character: {playerCharacter}");
                return;
            }
            
            GetImage(ImageList.MouseRSkillIcon).sprite = mouseRIcon;
            GetImage(ImageList.ShiftSkillIcon).sprite = shiftIcon;
            
            Get<Animator>(AnimatorList.UltimateIcon).SetInteger("Character", (int)playerCharacter);
            Get<Animator>(AnimatorList.UltimateIcon).SetTrigger("Init");
        }
        
        /// <summary>
        /// For Mouse_R and Shift_L, value is the cooldown fill and time is the remaining seconds. A
        /// positive time is shown with one decimal, so 2.36 becomes "2.4". A time of zero or less
        /// hides the text. For R, the gauge is inverted: a value of 0.25 gives a fill of 0.75.
        /// </summary>
        public void UpdateCooldownUI(SkillType skillType, float value, float time = 0f)
        {
            switch (skillType)
            {
                case SkillType.Mouse_R:
                    GetImage(ImageList.MouseRSkillCooldownImage).fillAmount = value;
                    var mouseRText = GetText(TextList.MouseRSkillCooldownText);
                    if (time > 0)
                    {
                        mouseRText.gameObject.SetActive(true);
                        mouseRText.text = time.ToString("F1");
                    }
                    else
                    {
                        mouseRText.gameObject.SetActive(false);
                    }
                    break;
                
                case SkillType.Shift_L:
                    GetImage(ImageList.ShiftSkillCooldownImage).fillAmount = value;
                    var shiftLeftText = GetText(TextList.ShiftSkillCooldownText);
                    if (time > 0)
                    {
                        shiftLeftText.gameObject.SetActive(true);
                        shiftLeftText.text = time.ToString("F1");
                    }
                    else
                    {
                        shiftLeftText.gameObject.SetActive(false);
                    }
                    break;
                
                case SkillType.R:
                    GetImage(ImageList.UltimateGuage).fillAmount = 1 - value;
                    // Fires UltimateReady on every call whose value is at or below zero, not only
                    // on the first such call.
                    if (value <= 0)
                    {
                        Get<Animator>(AnimatorList.UltimateIcon).SetTrigger("UltimateReady");
                    }

                    break;
                
                // Any other skill type changes nothing and only logs a warning.
                default:
                    Debug.LogWarning($"Unhandled skill type: {skillType}");
                    break;
            }
        }
        
        public void OnUltimateUsed()
        {
            Get<Animator>(AnimatorList.UltimateIcon).SetTrigger("UltimateUsed");
        }
        

        public void UpdateGoldText(int goldValue)
        {
            GetText(TextList.GoldText).text = goldValue.ToString();
        }

        public void UpdateEtherText(int etherValue)
        {
            GetText(TextList.EtherText).text = etherValue.ToString();
        }

        /// <summary>
        /// Creates a party row on the first call for a nickname, then updates its bar. The creation
        /// steps match AddOrUpdatePartyPlayerNicknameColor, so either method can be called first
        /// for a new member.
        /// </summary>
        public void AddOrUpdatePartyPlayerHpBar(string playerNickname, float value)
        {
            _partyMemberItems.TryGetValue(playerNickname, out var item);
            if (item == null)
            {
                item = UiManager.Instance.MakeSubItem<UiPartyMemberItem>(
                    GetObject(GameObjectList.PartyHpBarContents).transform);
                item.Init();

                item.SetNickname(playerNickname);

                _partyMemberItems.Add(playerNickname, item);
            }

            item.UpdateHpBar(value);
        }

        public void AddOrUpdatePartyPlayerNicknameColor(string playerNickname, Color color)
        {
            _partyMemberItems.TryGetValue(playerNickname, out var item);
            if (item == null)
            {
                item = UiManager.Instance.MakeSubItem<UiPartyMemberItem>(
                    GetObject(GameObjectList.PartyHpBarContents).transform);
                item.Init();

                item.SetNickname(playerNickname);

                _partyMemberItems.Add(playerNickname, item);
            }

            item.SetNicknameColor(color);
        }

        /// <summary>
        /// Creates a row under ItemTagContents the first time a tag name is seen. Every call then
        /// overwrites that row's level, description and icon path.
        /// </summary>
        public void AddOrUpdateItemTagItem(string tagName, string tagLevel, string tagDescription, string tagIconPath)
        {
            _itemTagItems.TryGetValue(tagName, out var item);
            if (item == null)
            {
                item = UiManager.Instance.MakeSubItem<UiItemTagItem>(
                    GetObject(GameObjectList.ItemTagContents).transform);
                item.Init();

                _itemTagItems.Add(tagName, item);
            }

            item.SetTagAttribute(tagLevel, tagDescription, tagIconPath);
        }

        public void UpdateCrossGauge(float value)
        {
            GetImage(ImageList.CrossGaugeImage).fillAmount = value;
        }

        /// <summary>
        /// Shows the boss frame and sets the name and fill together. SetActiveBossHpBar only
        /// toggles the frame and leaves the name and fill unchanged.
        /// </summary>
        public void SetBossHpBar(string name, float hpValue)
        {
            GetImage(ImageList.BossHpBarFrameImage).gameObject.SetActive(true);
            GetImage(ImageList.BossHpBarImage).fillAmount = hpValue;

            var nameText = GetText(TextList.BossNameText);
            nameText.text = name;
        }

        public void SetActiveBossHpBar(bool isActive)
        {
            GetImage(ImageList.BossHpBarFrameImage).gameObject.SetActive(isActive);
        }

        public void UpdateBossHpBar(float value)
        {
            GetImage(ImageList.BossHpBarImage).fillAmount = value;
        }
        
        /// <summary>
        /// The initial fill is current HP over profile max HP. The cast to float avoids integer
        /// division, so 300 of 1200 gives 0.25 rather than 0.
        /// </summary>
        public void BindBoss<TProfile>(BaseBossMonster<TProfile> boss) where TProfile : BossMonsterProfile
        {
            SetBossHpBar(boss.Profile.Name, (float)boss.HealthPoint / boss.Profile.HealthPoint);
            
            // Both handlers are declared as null first so each lambda can refer to its own
            // variable and unsubscribe itself later.
            NetworkVariable<int>.OnValueChangedDelegate onHealthChanged = null;
            Action onDeathAction = null;

            onHealthChanged = (previousValue, newValue) =>
            {
                // A destroyed boss compares equal to null through Unity's overloaded equality, so
                // the update is skipped.
                if (boss == null) return;

                var hpRatio = (float)newValue / boss.Profile.HealthPoint;
                UpdateBossHpBar(hpRatio);
            };

            // Death hides the frame and unsubscribes both handlers. The name and the last fill stay
            // until SetBossHpBar is called again.
            onDeathAction = () =>
            {
                SetActiveBossHpBar(false);
                boss.OnHealthPointChange -= onHealthChanged;
                boss.OnDeath -= onDeathAction;
            };

            boss.OnHealthPointChange += onHealthChanged;
            boss.OnDeath += onDeathAction;
        }

        /// <summary>
        /// Slot 0 is the consumable and slots 1 to 3 are the equipment icons. Any other index is
        /// ignored without a message.
        /// </summary>
        public void UpdateItemDropProgress(int slotIndex, float progress)
        { 
            switch (slotIndex)
            {
                case 0:
                    GetImage(ImageList.ConsumableCooldownIcon).fillAmount = progress;
                    break;
                case 1:
                    GetImage(ImageList.ItemCooldownIcon1).fillAmount = progress;
                    break;  
                case 2:
                    GetImage(ImageList.ItemCooldownIcon2).fillAmount = progress;
                    break;  
                case 3:
                    GetImage(ImageList.ItemCooldownIcon3).fillAmount = progress;
                    break;
            }
        }

        /// <summary>
        /// A null item, which is also the default argument, hides the icon and clears the stored
        /// consumable, so hovering then shows no tooltip. Otherwise the icon takes the item's
        /// sprite and resizes to that sprite's native size.
        /// </summary>
        public void UpdateConsumableItem(Item consumableItem = null)
        {
            if (consumableItem == null)
            {
                GetImage(ImageList.ConsumableItemIcon).gameObject.SetActive(false);
                _consumableItem = null;
                return;
            }
            
            Image consumableItemIcon = GetImage(ImageList.ConsumableItemIcon);
            consumableItemIcon.sprite = consumableItem.Icon;
            consumableItemIcon.SetNativeSize();
            consumableItemIcon.gameObject.SetActive(true);
            
            _consumableItem = consumableItem;
        } 
        
        /// <summary>
        /// Slots are numbered 1 to 3. Slot 2, for example, stores the item at _equipmentItems[1]
        /// and updates ItemIcon2. A null item or an out-of-range slot returns and leaves the UI
        /// unchanged.
        /// </summary>
        public void AddItemToList(Item item, int slotIndex)
        {
            Debug.Log($"[UiInGameScene] AddItemToSlot 호출: 슬롯 {slotIndex}, 아이템 {item?.Name?.Render() ?? "null"}");

            if (item == null)
            {
                return;
            }

            int equipmentIndex = slotIndex - 1; // 슬롯 인덱스를 0부터 시작하도록 조정

            if (equipmentIndex < 0 || equipmentIndex >= _equipmentItems.Length)
            {
                Debug.LogWarning($"잘못된 장비 슬롯 인덱스입니다: {slotIndex}");
                return;
            }
            // The array is updated before the icon, so the icon's hover handler already sees the
            // new item.
            _equipmentItems[equipmentIndex] = item;
            switch (slotIndex)
            {
                case 1:
                    var itemIcon1 = GetImage(ImageList.ItemIcon1);
                    {
                        itemIcon1.sprite = item.Icon;
                        itemIcon1.SetNativeSize();
                        itemIcon1.gameObject.SetActive(true);
                    }
                    break;

                case 2:
                    var itemIcon2 = GetImage(ImageList.ItemIcon2);
                    {
                        itemIcon2.sprite = item.Icon;
                        itemIcon2.SetNativeSize();
                        itemIcon2.gameObject.SetActive(true);
                    }
                    break;

                case 3:
                    var itemIcon3 = GetImage(ImageList.ItemIcon3);
                    {
                        itemIcon3.sprite = item.Icon;
                        itemIcon3.SetNativeSize();
                        itemIcon3.gameObject.SetActive(true);
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Uses the same 1-to-3 numbering as AddItemToList. The tooltip is not closed here;
        /// HandleItemRemovedFromSlot does that when the inventory raises its removal event.
        /// </summary>
        public void RemoveItemFromList(int slotIndex)
        {
            Debug.Log($"[UiInGameScene] RemoveItemFromSlot 호출: 슬롯 {slotIndex}");

            int equipmentIndex = slotIndex - 1; // 슬롯 인덱스를 0부터 시작하도록 조정

            if (equipmentIndex < 0 || equipmentIndex >= _equipmentItems.Length)
            {
                Debug.LogWarning($"잘못된 장비 슬롯 인덱스입니다: {slotIndex}");
                return;
            }

            _equipmentItems[equipmentIndex] = null;

            switch (slotIndex)
            {
                case 1:
                    GetImage(ImageList.ItemIcon1).gameObject.SetActive(false);
                    break;

                case 2:
                    GetImage(ImageList.ItemIcon2).gameObject.SetActive(false);
                    break;

                case 3:
                    GetImage(ImageList.ItemIcon3).gameObject.SetActive(false);
                    break;
            }
        }
        
        /// <summary>
        /// Handle of the running flash, so a new flash replaces the current fade instead of
        /// overlapping it.
        /// </summary>
        private Coroutine _flashRoutine;
        
        public void OnFlash(float maxAlpha, float duration)
        {
            if (_flashRoutine != null)
                StopCoroutine(_flashRoutine);

            _flashRoutine = StartCoroutine(FlashRoutine(maxAlpha, duration));
        }

        /// <summary>
        /// maxAlpha is on a 0 to 255 scale and is divided by 255, so 128 starts the flash at about
        /// 0.5 alpha. The alpha then fades linearly to zero over duration seconds. If duration is
        /// zero or less, the loop is skipped and the image is hidden in the same frame it was
        /// shown.
        /// </summary>
        private IEnumerator FlashRoutine(float maxAlpha, float duration)
        {
            Debug.Log("플래시 실행");
            
            var flashImage = GetImage(ImageList.FlashImage);
            flashImage.gameObject.SetActive(true);

            var color = flashImage.color;
            color.a = maxAlpha / 255;
            flashImage.color = color;

            float time = 0f;
            while (time < duration)
            {
                time += Time.deltaTime;
                // Lerp clamps its t to 1, so a last frame that passes duration still ends at
                // exactly zero alpha.
                color.a = Mathf.Lerp(maxAlpha / 255, 0f, time / duration);
                flashImage.color = color;
                yield return null;
            }

            flashImage.gameObject.SetActive(false);
            _flashRoutine = null;
        }
    }
}
