using Obriren.Entity.Player.Runtime;
using Obriren.Utility.Messages;
using Unity.Netcode;

namespace Obriren.Entity.Player.Handlers
{
    /// <summary>
    /// Registers with the broker in OnEnable and unregisters in OnDisable, so overrides must call
    /// base or the handler stops receiving or stays registered. IsMine is always false on clients,
    /// so only the server acts on the owner's input.
    /// </summary>
    public abstract class ActionHandlerBase : NetworkBehaviour, IMessageReceiver<PlayerInputMessage>
    {
        /// <summary>
        /// 처리 가능한 메시지를 수신하고 그에 따라 동작하도록 합니다.
        /// </summary>
        /// <param name="topic">구독한 토픽</param>
        /// <param name="msg">메시지</param>
        public abstract void OnReceiveMessage(string topic, PlayerInputMessage msg);

        /// <summary>
        /// 서버인지, 서버인경우 메시지 내 보낸 ClientID가 Message 내 플레이어의 OwnerClientID랑 같은지
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        protected bool IsMine(PlayerInputMessage m) => IsServer && m.ClientId == OwnerClientId;

        /// <summary>
        /// 메시지 서브스크라이브
        /// </summary>
        protected virtual void OnEnable()
            => MessageBroker.Instance.RegisterReceiver<PlayerInputMessage>(this);

        /// <summary>
        /// 메시지 언서브스크라이브
        /// </summary>
        protected virtual void OnDisable()
            => MessageBroker.Instance.UnregisterReceiver<PlayerInputMessage>(this);
    }
}
