/*
 * Adds extension methods that forward to Utilities and UiBase, so GameObjects and MonoBehaviours
 * can call these helpers directly. The MonoBehaviour overloads pass their own GameObject.
 * BindEvent defaults to a click with no handlers.
 */
using System;
using Obriren.Items;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Obriren.UI
{
	public static class Extension
	{
		public static T GetOrAddComponent<T>(this GameObject obj) where T : UnityEngine.Component
		{
			return Utilities.GetOrAddComponent<T>(obj);
		}

		public static void BindEvent(this GameObject obj, Action action = null, Action<BaseEventData> dragAction = null, UiEvent type = UiEvent.Click)
		{
			UiBase.BindEvent(obj, action, dragAction, type);
		}

		public static void BindEvent(this MonoBehaviour obj, Action action = null, Action<BaseEventData> dragAction = null, UiEvent type = UiEvent.Click)
		{
			UiBase.BindEvent(obj.gameObject, action, dragAction, type);
		}

		public static void SetInteractable(this GameObject obj, bool interactable)
		{
			UiBase.SetInteractable(obj, interactable);
		}

		public static void SetInteractable(this MonoBehaviour obj, bool interactable)
		{
			UiBase.SetInteractable(obj.gameObject, interactable);
		}

		public static bool IsValid(this GameObject obj)
		{
			// Only activeSelf is checked, so an object under an inactive parent still counts as
			// valid, while a destroyed object compares equal to null and fails.
			return obj != null && obj.activeSelf;
		}
	}
}
