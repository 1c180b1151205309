using Obriren;
using Obriren.Entity;
using Obriren.Entity.Monster.Implementations;
using Obriren.Items;
using Obriren.Localization;
using Obriren.Test;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using static Obriren.Tests.Support.Scene;

namespace Obriren.Tests.Support
{
    /// <summary>The project's actors from their prefabs, spawned by the host.</summary>
    public static class Actors
    {
        /// <summary>An attack of another entity as it reaches every peer: a circle on the bus the resolver listens to.</summary>
        public static void Strike(Vector3 position, float damage, AttackTargets targets, float size = 1f, float knockback = 0f) =>
            GlobalDataBus<AttackData>.Send(new AttackData(999, 0, AttackDataResolver.CircleRangeAttack, position, 0f, damage,
                new Vector2(size, size), AttackDataType.Single, targets, 0f, 0.1f, knockback: knockback));

        public static ItemLoader LoadItems(Language language = Language.EN)
        {
            var loader = Object.Instantiate(Resources.Load<GameObject>("Items/ItemLoader")).GetComponent<ItemLoader>();
            loader.LocalizationLoader.Load(language);
            return loader;
        }

        /// <summary>The scene's InputManager, with a PlayerInput on the game's input actions.</summary>
        public static GameObject BuildInputManager() => Build("InputManager", go =>
        {
            Set(go.AddComponent<PlayerInput>(), "m_Actions", Resources.Load<InputActionAsset>("Input/InputSystem_Actions"));
            go.AddComponent<InputManager>();
        });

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
