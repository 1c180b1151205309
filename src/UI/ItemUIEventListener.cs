using System.Collections;
using Obriren.Entity.Items;
using Obriren.Items;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.UI
{
	[DisallowMultipleComponent]
	[RequireComponent(typeof(PlayerItemCollectionExtended))]
	[RequireComponent(typeof(NetworkObject))]
	public sealed class ItemUIEventListener : MonoBehaviour
	{
		/// <summary>
		/// Places the info panel 1.75 units above the given world position, scaled to 0.005 for the
		/// world-space canvas.
		/// </summary>
		private const float UI_HEIGHT_OFFSET = 1.75f;
		private const float UI_SCALE = 0.005f;

		private UiItemInfo _itemInfoUI;
		private UiInGameScene _inGameUI;
		private UiItemInfoItem _itemHoverUI;
		private PlayerItemCollectionExtended _itemCollection;
		private NetworkObject _networkObject;

		private void Awake()
		{
			_itemCollection = GetComponent<PlayerItemCollectionExtended>();
			_networkObject = GetComponent<NetworkObject>();
		}

		private void Start()
		{
			// 로컬 플레이어의 UI만 처리
			if (_networkObject.IsOwner)
			{
				// UiInGameScene 찾기
				_inGameUI = FindAnyObjectByType<UiInGameScene>();
				if (_inGameUI == null)
				{
					Debug.LogError("[ItemUIEventListener] UiInGameScene를 찾을 수 없습니다!");
				}

				// ItemCollection 이벤트 리스너
				_itemCollection.OnItemAddedToSlot += OnItemAddedToSlot;
				_itemCollection.OnItemRemovedFromSlot += OnItemRemovedFromSlot;
				_itemCollection.OnConsumableUsed += OnConsumableUsed;

				// ItemUIEvents 리스너 (손잡이 호버용)
				ItemUIEvents.OnShowItemInfo += ShowItemInfo;
				ItemUIEvents.OnHideItemInfo += HideItemInfo;
			}
		}

		private void EnsureItemInfoUICreated()
		{
			if (_itemInfoUI == null)
			{
				// UiManager를 통해 UI 생성
				_itemInfoUI = UiManager.Instance.MakeSubItem<UiItemInfo>(null, "UiItemInfo");

				if (_itemInfoUI != null)
				{
					// UI 스케일 조정 (World Space Canvas 크기 보정)
					_itemInfoUI.transform.localScale = new Vector3(UI_SCALE, UI_SCALE, UI_SCALE);

					// 초기화
					_itemInfoUI.Init();
					_itemInfoUI.SetVisible(false);

					// 버튼 이벤트 구독
					_itemInfoUI.OnPickUpItem += () => ItemUIEvents.RequestPickup();
					_itemInfoUI.OnTryDestroyItem += () => ItemUIEvents.RequestRemove();
				}
			}
		}

		private void ShowItemInfo(Item item, Vector3 worldPosition)
		{
			EnsureItemInfoUICreated();

			if (_itemInfoUI == null || item == null)
			{
				return;
			}

			// World Space Canvas는 현재 카메라 사용
			var canvas = _itemInfoUI.GetComponentInParent<Canvas>();
			if (canvas != null && canvas.renderMode == RenderMode.WorldSpace)
			{
				canvas.worldCamera = Camera.main;
			}

			// Item 타입에 따라 정보 구성
			var itemName = item.Name.Render();
			var description = ItemDescriptionBuilder.Build(item);

			// UI에 아이템 정보 설정
			_itemInfoUI.SetItemInfo(itemName, description);
			_itemInfoUI.SetVisible(true);

			// UI 위치 설정
			_itemInfoUI.transform.position = worldPosition + Vector3.up * UI_HEIGHT_OFFSET;
		}

		private void HideItemInfo()
		{
			_itemInfoUI?.SetVisible(false);
		}

		private void OnItemAddedToSlot(Item item, int slotIndex)
		{
			// UiInGameScene이 없으면 다시 찾아보기
			if (_inGameUI == null)
			{
				_inGameUI = FindAnyObjectByType<UiInGameScene>();

				// 그래도 없으면 생성해야 함
				if (_inGameUI == null)
				{
					_inGameUI = UiManager.Instance.ShowSceneUI<UiInGameScene>();
					if (_inGameUI != null)
					{
						// Init 완료를 기다린 후 UI 업데이트
						StartCoroutine(InitAndUpdateUI(item, slotIndex));
						return;
					}
				}
			}

			// 슬롯 0은 소모품
			if (slotIndex == 0 && ItemRules.IsConsumable(item))
			{
				_inGameUI.UpdateConsumableItem(item);
			}
			// 슬롯 1, 2, 3은 Head, Trunk, Body
			else if (slotIndex >= 1 && slotIndex <= 3)
			{
				_inGameUI.AddItemToList(item, slotIndex);
			}
		}

		private IEnumerator InitAndUpdateUI(Item item, int slotIndex)
		{
			// Init이 완료될 때까지 대기
			yield return _inGameUI.Init();

			Debug.Log("[ItemUIEventListener] UiInGameScene 초기화 완료, UI 업데이트 시작");

			// 초기화 완료 후 다시 UI 업데이트
			OnItemAddedToSlot(item, slotIndex);
		}

		private void OnItemRemovedFromSlot(Item item, int slotIndex)
		{
			if (_inGameUI == null)
			{
				return;
			}

			// 슬롯 0은 소모품
			if (slotIndex == 0)
			{
				Debug.Log("[ItemUIEventListener] 소모품 UI 업데이트 호출");
				_inGameUI.UpdateConsumableItem(null);
			}
			// 슬롯 1, 2, 3은 Head, Trunk, Body
			else
			{
				Debug.Log("[ItemUIEventListener] 장비 UI 업데이트 호출");
				_inGameUI.RemoveItemFromList(slotIndex);
			}
		}

		private void OnConsumableUsed(Item item)
		{
			Debug.Log("[ItemUIEventListener] 소모품 사용: " + item.Name.Render());
			_inGameUI?.UpdateConsumableItem(null);
		}

		private void OnDestroy()
		{
			// Unsubscribing from the static events is required, or a destroyed listener stays
			// referenced by ItemUIEvents.
			ItemUIEvents.OnShowItemInfo -= ShowItemInfo;
			ItemUIEvents.OnHideItemInfo -= HideItemInfo;

			if (_itemCollection != null)
			{
				_itemCollection.OnItemAddedToSlot -= OnItemAddedToSlot;
				_itemCollection.OnItemRemovedFromSlot -= OnItemRemovedFromSlot;
				_itemCollection.OnConsumableUsed -= OnConsumableUsed;
			}
		}
	}
}
