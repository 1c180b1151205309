using System;
using System.Collections.Generic;

namespace Obriren.Utility
{
	public static class GameObjectUtility
	{
		/// <summary>
		/// Returns the value, or throws when it is null (a destroyed Unity object counts as null).
		/// </summary>
		public static T AssertNotNull<T>(this T value, string message = null) where T : class
		{
			if (value == null || (value is UnityEngine.Object unityObject && unityObject == null))
			{
				throw new NullReferenceException(message ?? $"{typeof(T).Name} is null.");
			}

			return value;
		}

		/// <summary>
		/// A snapshot of the list, so the list may be changed while the snapshot is iterated.
		/// </summary>
		public static IEnumerable<T> ToModifiable<T>(this List<T> list)
		{
			return list.ToArray();
		}
	}
}
