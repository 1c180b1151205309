// Stand-in for Netcode's NetworkVariable<T> and NetworkList<T>: the value kept here, OnValueChanged /
// OnListChanged on a real change, the write permission checked as Netcode 2 checks it (error logged).
// Deliberately not [Serializable]: each instantiated clone keeps the variable its field initializer made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase : IDisposable
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;

        private NetworkBehaviour _behaviour;
        private NetworkManager _manager;
        private bool _isDirty;

        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        public string Name { get; private set; }

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        internal void Initialize(NetworkBehaviour behaviour, string name)
        {
            _behaviour = behaviour;
            _manager = behaviour.NetworkManager;
            Name = name;
        }

        public NetworkBehaviour GetBehaviour() => _behaviour;

        /// <summary>
        /// Only the flag is set here; Netcode's SetDirty also queues the owning behaviour so that
        /// the change is sent to other clients, and no value ever leaves this process in this stub.
        /// </summary>
        public virtual void SetDirty(bool isDirty) => _isDirty = isDirty;
        public virtual bool IsDirty() => _isDirty;
        public virtual void ResetDirty() => _isDirty = false;

        public bool CanClientRead(ulong clientId)
        {
            if (_behaviour == null) return false;
            if (ReadPerm == NetworkVariableReadPermission.Everyone) return true;
            return clientId == NetworkManager.ServerClientId || clientId == _behaviour.OwnerClientId;
        }

        public bool CanClientWrite(ulong clientId)
        {
            if (_behaviour == null) return false;
            var no = _behaviour.NetworkObject;
            return WritePerm == NetworkVariableWritePermission.Server
                ? clientId == NetworkManager.ServerClientId
                : no != null && clientId == no.OwnerClientId;
        }

        /// <summary>True when this process may not write: bound to a behaviour of a listening network and not allowed.</summary>
        private protected bool CannotWrite()
        {
            if (_manager == null || !_manager.IsListening || CanClientWrite(_manager.LocalClientId) || InOwnerRpc()) return false;
            Debug.LogError($"|Client-{_manager.LocalClientId}|{(_behaviour != null ? _behaviour.name : "")}|{Name}| Write permissions ({WritePerm}) for this client instance is not allowed!");
            return true;
        }

        // An RPC body runs here for the machine it is sent to: inside one sent to the owner of this
        // variable's object, the owner writes.
        private bool InOwnerRpc() => WritePerm == NetworkVariableWritePermission.Owner && new System.Diagnostics.StackTrace().GetFrames()
            .Any(f => f.GetMethod() is { } m && m.GetCustomAttribute<RpcAttribute>()?.Target == SendTo.Owner && m.DeclaringType.IsInstanceOfType(_behaviour));

        public virtual void Dispose() { }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private protected T m_InternalValue;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            m_InternalValue = value;
        }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (CannotWrite() || EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                SetDirty(true);
                OnValueChanged?.Invoke(previous, m_InternalValue);
            }
        }

        public override string ToString() => m_InternalValue?.ToString() ?? "null";
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add, Insert, Remove, RemoveAt, Value, Clear, Full }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> _list = new();

        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            if (values != null) _list.AddRange(values);
        }

        public int Count => _list.Count;
        public bool Contains(T item) => _list.Contains(item);
        public int IndexOf(T item) => _list.IndexOf(item);

        public T this[int index]
        {
            get => _list[index];
            set
            {
                if (CannotWrite()) return;
                T previous = _list[index];
                _list[index] = value;
                Changed(NetworkListEvent<T>.EventType.Value, value, index, previous);
            }
        }

        public void Add(T item)
        {
            if (CannotWrite()) return;
            _list.Add(item);
            Changed(NetworkListEvent<T>.EventType.Add, item, _list.Count - 1);
        }

        public void Insert(int index, T item)
        {
            if (CannotWrite()) return;
            _list.Insert(index, item);
            Changed(NetworkListEvent<T>.EventType.Insert, item, index);
        }

        public bool Remove(T item)
        {
            if (CannotWrite()) return false;
            int index = _list.IndexOf(item);
            if (index < 0) return false;
            _list.RemoveAt(index);
            Changed(NetworkListEvent<T>.EventType.Remove, item, index);
            return true;
        }

        public void RemoveAt(int index)
        {
            if (CannotWrite()) return;
            T value = _list[index];
            _list.RemoveAt(index);
            Changed(NetworkListEvent<T>.EventType.RemoveAt, value, index);
        }

        public void Clear()
        {
            if (CannotWrite()) return;
            _list.Clear();
            Changed(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        private void Changed(NetworkListEvent<T>.EventType type, T value, int index, T previous = default)
        {
            SetDirty(true);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index, PreviousValue = previous });
        }

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
