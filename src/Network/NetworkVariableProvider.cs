using Unity.Netcode;
using UnityEngine;

namespace Obriren.Network
{
    /// <summary>
    /// Wrappers that fix the read and write permission pairs used for NetworkVariables across the
    /// game.
    /// </summary>
    public static class NetworkVariableProvider
    {
        /// <summary>
        /// 기본 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="value">초기값</param>
        /// <param name="readPermission">읽기 권한</param>
        /// <param name="writePermission">쓰기 권한</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> Create<T>(T value,
            NetworkVariableReadPermission readPermission,
            NetworkVariableWritePermission writePermission)
        {
            // Permissions are fixed at construction and can't be changed later on the variable.
            return new NetworkVariable<T>(value, readPermission, writePermission);
        }

        /// <summary>
        /// 소유자는 읽기만 가능, 서버는 읽고 쓰기 가능한 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="value">초기값</param>
        /// <param name="canOwnerWrite">소유자 쓰기 권한 여부</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> CreateOwnerReadonly<T>(T value, bool canOwnerWrite = false)
        {
            // Ownership is granted only through canOwnerWrite; otherwise only the server may
            // write.
            NetworkVariableWritePermission writePerm = canOwnerWrite
                ? NetworkVariableWritePermission.Owner
                : NetworkVariableWritePermission.Server;

            // Owner read permission: the server and the owning client see the value, other clients
            // do not.
            return Create(value, NetworkVariableReadPermission.Owner, writePerm);
        }

        /// <summary>
        /// 모든 클라이언트가 읽기만 가능, 서버는 읽고 쓰기 가능한 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="value">초기값</param>
        /// <param name="canOwnerWrite">소유자 쓰기 권한 여부</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> CreateEveryoneReadonly<T>(T value, bool canOwnerWrite = false)
        {
            NetworkVariableWritePermission writePerm = canOwnerWrite
                ? NetworkVariableWritePermission.Owner
                : NetworkVariableWritePermission.Server;

            // Everyone read permission: every client receives the value, while writes follow
            // writePerm.
            return Create(value, NetworkVariableReadPermission.Everyone, writePerm);
        }

        /// <summary>
        /// 기본 초기값으로 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="readPermission">읽기 권한</param>
        /// <param name="writePermission">쓰기 권한</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> CreateDefault<T>(
            NetworkVariableReadPermission readPermission,
            NetworkVariableWritePermission writePermission)
        {
            // The start value is default(T): 0, false, or null for reference types.
            return new NetworkVariable<T>(default, readPermission, writePermission);
        }

        /// <summary>
        /// 소유자는 읽기만 가능한 기본 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="canOwnerWrite">소유자 쓰기 권한 여부</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> CreateDefaultOwnerReadonly<T>(bool canOwnerWrite = false)
        {
            NetworkVariableWritePermission writePerm = canOwnerWrite
                ? NetworkVariableWritePermission.Owner
                : NetworkVariableWritePermission.Server;

            // Same rules as CreateOwnerReadonly, but starting from default(T).
            return CreateDefault<T>(NetworkVariableReadPermission.Owner, writePerm);
        }

        /// <summary>
        /// 모든 클라이언트가 읽기만 가능한 기본 NetworkVariable 생성
        /// </summary>
        /// <typeparam name="T">데이터 타입</typeparam>
        /// <param name="canOwnerWrite">소유자 쓰기 권한 여부</param>
        /// <returns>생성된 NetworkVariable</returns>
        public static NetworkVariable<T> CreateDefaultEveryoneReadonly<T>(bool canOwnerWrite = false)
        {
            NetworkVariableWritePermission writePerm = canOwnerWrite
                ? NetworkVariableWritePermission.Owner
                : NetworkVariableWritePermission.Server;

            // Same rules as CreateEveryoneReadonly, but starting from default(T).
            return CreateDefault<T>(NetworkVariableReadPermission.Everyone, writePerm);
        }
    }
}
