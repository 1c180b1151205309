/*
 * Gives each TData type its own static list of listeners. Adding the same delegate twice is
 * ignored, and Send calls each listener in turn.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obriren.Utility;

namespace Obriren
{
	public static class GlobalDataBus<TData>
	{
		public delegate void OnDataReceiveHandler(TData data);

		private static readonly List<OnDataReceiveHandler> _onDataReceiveListeners = new();

		public static event OnDataReceiveHandler OnDataReceive
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			add
			{
				if (_onDataReceiveListeners.Contains(value))
				{
					return;
				}

				_onDataReceiveListeners.Add(value);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			remove => _onDataReceiveListeners.Remove(value);
		}

		public static int Send(TData data)
		{
			foreach (var listener in _onDataReceiveListeners.ToModifiable())
			{
				listener(data);
			}

			// The count is read after every listener has run, so it includes any subscription
			// changes made during dispatch.
			return _onDataReceiveListeners.Count;
		}
	}
}
