/*
 * Exposes the NetworkManager singleton's connected clients and player objects through one static
 * instance. StartInstance adds it as a component on the NetworkManager's GameObject; it returns
 * the existing instance on repeat calls and throws if there is no NetworkManager. StopInstance
 * destroys it and clears the reference, and the properties work only between those two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace Obriren
{
	public class SessionManager : MonoBehaviour
	{
		private static SessionManager _instance;
		private NetworkManager _networkManager;

		public static SessionManager Instance
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _instance;
			}
		}
		public NetworkClient LocalClient
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _networkManager.LocalClient;
			}
		}
		public IEnumerable<NetworkClient> Clients
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return _networkManager.ConnectedClients.Values;
			}
		}
		public IEnumerable<NetworkObject> PlayerObjects
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Select is deferred, so the client list is read when the result is enumerated,
				// not when the property is read.
				return _networkManager.ConnectedClients.Values.Select(client => client.PlayerObject);
			}
		}

		public static SessionManager StartInstance()
		{
			if (_instance != null)
			{
				return _instance;
			}

			var network = NetworkManager.Singleton;

			if (network == null)
			{
				throw new InvalidOperationException("NetworkManager not initialized");
			}

			_instance = network.gameObject.AddComponent<SessionManager>();
			_instance._networkManager = network;

			return _instance;
		}

		public static void StopInstance()
		{
			if (_instance != null)
			{
				Destroy(_instance);
			}

			_instance = null;
		}
	}
}
