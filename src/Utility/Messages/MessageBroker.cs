using System;
using System.Collections.Generic;

namespace Obriren.Utility.Messages
{
	/// <summary>
	/// Delivers a message to every receiver registered for its type, in registration order; the
	/// topic is handed to the receivers as it was sent.
	/// </summary>
	public class MessageBroker
	{
		public static MessageBroker Instance { get; } = new MessageBroker();

		private readonly Dictionary<Type, List<object>> _receivers = new Dictionary<Type, List<object>>();

		public void RegisterReceiver<T>(IMessageReceiver<T> receiver)
		{
			if (!_receivers.TryGetValue(typeof(T), out var receivers))
			{
				receivers = new List<object>();
				_receivers.Add(typeof(T), receivers);
			}

			receivers.Add(receiver);
		}

		public void UnregisterReceiver<T>(IMessageReceiver<T> receiver)
		{
			if (_receivers.TryGetValue(typeof(T), out var receivers))
			{
				receivers.Remove(receiver);
			}
		}

		public void SendMessage<T>(string topic, T message)
		{
			if (!_receivers.TryGetValue(typeof(T), out var receivers))
			{
				return;
			}

			// A receiver may register or unregister while the message is being delivered.
			foreach (IMessageReceiver<T> receiver in receivers.ToModifiable())
			{
				receiver.OnReceiveMessage(topic, message);
			}
		}
	}
}
