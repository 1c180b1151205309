/*
 * Provides child-lookup and get-or-add-component helpers for GameObjects. The non-generic
 * FindChild searches for a Transform and returns that Transform's GameObject.
 */
using UnityEngine;

namespace Obriren
{
	public class Utilities
	{
		public static GameObject FindChild(GameObject obj, string name, bool recursive)
		{
			var transform = FindChild<Transform>(obj, name, recursive);

			if (transform != null)
			{
				return transform.gameObject;
			}

			return null;
		}

		public static T FindChild<T>(GameObject obj, string name, bool recursive) where T : UnityEngine.Object
		{
			if (obj == null)
			{
				return null;
			}

			// The non-recursive path uses Transform.Find on the given name. The recursive path
			// walks GetComponentsInChildren, which includes obj itself, and with an empty name it
			// returns the first component found.
			if (recursive == false)
			{
				var trans = obj.transform.Find(name);

				if (trans != null)
				{
					return trans.GetComponent<T>();
				}
			}
			else
			{
				foreach (T component in obj.GetComponentsInChildren<T>())
				{
					if (string.IsNullOrEmpty(name) || component.name == name)
					{
						return component;
					}
				}
			}

			return null;
		}

		public static T GetOrAddComponent<T>(GameObject obj) where T : Component
		{
			// GetComponent null 체크 귀찮아서 만듬
			var component = obj.GetComponent<T>();

			if (component != null)
			{
				return component;
			}

			return obj.AddComponent<T>();
		}
	}
}
