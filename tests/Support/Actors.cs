using Obriren.Entity.Monster.Implementations;
using Obriren.Items;
using Obriren.Localization;
using Obriren.Test;
using Unity.Netcode;
using UnityEngine;
using static Obriren.Tests.Support.Scene;

namespace Obriren.Tests.Support
{
    /// <summary>The project's actors from their prefabs, spawned by the host.</summary>
    public static class Actors
    {
        public static ItemLoader LoadItems(Language language = Language.EN)
        {
            var loader = Object.Instantiate(Resources.Load<GameObject>("Items/ItemLoader")).GetComponent<ItemLoader>();
            loader.LocalizationLoader.Load(language);
            return loader;
        }

        /// <summary>A BasicZombie (its prefab: 50 HP) spawned by the server at the position.</summary>
        public static BasicZombie SpawnZombie(Vector3 position)
        {
            var zombie = Object.Instantiate(Resources.Load<GameObject>("Prefab/Monster/BasicZombie"), position, Quaternion.identity);
            return Spawn(zombie).GetComponent<BasicZombie>();
        }

        /// <summary>The test actor TestChampion (its prefab) spawned as client 0's player.</summary>
        public static TestChampion SpawnTestChampion()
        {
            var champion = Object.Instantiate(Resources.Load<GameObject>("Prefab/Test/TestChampion")).GetComponent<TestChampion>();
            champion.NetworkObject.SpawnAsPlayerObject(NetworkManager.ServerClientId);
            return champion;
        }
    }
}
