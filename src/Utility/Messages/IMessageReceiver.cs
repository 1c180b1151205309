namespace Obriren.Utility.Messages
{
	/// <summary>
	/// Receives every message of type T sent through MessageBroker, with the topic it was sent on.
	/// </summary>
	public interface IMessageReceiver<T>
	{
		void OnReceiveMessage(string topic, T message);
	}
}
