/*
 * Network-serializable struct that carries one Vector2 movement value between broker sender and
 * receiver.
 */
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Tests.Utility.Messages.Scenes
{
    public struct PlayerMovementData : INetworkSerializable
    {
        #region Private Field

        /// <summary>
        /// Kept as a non-readonly field because NetworkSerialize passes it by ref.
        /// </summary>
        private Vector2 _vector;

        #endregion

        #region Constructor

        public PlayerMovementData(Vector2 vector)
        {
            _vector = vector;
        }

        #endregion

        #region Properties

        public Vector2 Vector => _vector;

        #endregion

        #region Network Serialization

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The same call writes when serializing and fills _vector when reading.
            serializer.SerializeValue(ref _vector);
        }

        #endregion
    }
}
