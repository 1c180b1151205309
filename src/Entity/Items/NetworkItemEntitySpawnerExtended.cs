/*
 * Spawns networked item pickups on the server and keeps one persistent instance that owns an
 * ItemLoader. At startup, and again after RecreateItemLoader, it waits for the loader to finish
 * loading and for networking to be up, then the server scatters a few starting consumables and
 * equipment around this object's position. The public helpers spawn by item, by id, at random, by
 * weighted rarity, or as drops, and every one of them goes through SpawnItemAt. SpawnItemAt
 * instantiates entity prefab 0, binds the loader and item, optionally presets an instance id, and
 * then network-spawns the object. Drops turn off the entity's 2D collider for a short delay so it
 * cannot be picked up at once.
 */
using Obriren.Common;
using Obriren.Items;
using Obriren.Localization;
using Obriren.RPC;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// 扩展的物品实体生成器 - 支持掉落系统
/// </summary>
namespace Obriren.Entity.Items
{
    /// <summary>
    /// 物品生成器组件 - 负责生成和管理网络物品实体
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkItemEntitySpawnerExtended : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake, and later copies destroy themselves; OnDestroy clears it only
        /// while it still points to this object.
        /// </summary>
        private static NetworkItemEntitySpawnerExtended _instance;
        public static NetworkItemEntitySpawnerExtended Instance => _instance;

        [Header("Entity Prefabs")]
        [SerializeField]
        private BaseNetworkItemEntity[] _entities;
        public IEnumerable<BaseNetworkItemEntity> Entities => _entities;

        [Header("Dependencies")]
        [SerializeField]
        private ItemLoader _itemLoaderPrefab;
        public ItemLoader ItemLoader { get; private set; }

        [Header("Initial Spawn Settings")]
        [SerializeField] 
        private bool _enableInitialSpawn = true;
        [SerializeField] 
        private float _initialSpawnRadius = 3f;
        [SerializeField] 
        private Vector2 _initialSpawnOffset = new Vector2(2f, 0f);
        [SerializeField]
        private int _initialConsumableCount = 1;  // 初始药剂数量
        [SerializeField]
        private int _initialEquipmentCount = 2;   // 初始装备数量

        [Header("Drop Settings")]
        [SerializeField]
        private float _dropOffsetY = 0.1f;
        /// <summary>
        /// Seconds during which a drop's Collider2D stays disabled after it spawns.
        /// </summary>
        [SerializeField]
        private float _dropPickupDelay = 0.3f;
        [SerializeField]
        private float _dropForce = DEFAULT_DROP_FORCE;
        /// <summary>
        /// Radius of the random circle that spreads monster drops, applied only when more than one
        /// item drops at once.
        /// </summary>
        [SerializeField]
        private float _dropRadius = DEFAULT_DROP_RADIUS;

        /// <summary>
        /// True once the loader is ready and networking is up; SpawnInitialItems returns early
        /// until then.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set by OnClientConnected when the connection callback fires for this process's own
        /// client id.
        /// </summary>
        private bool _isConnected;

        private const float WEIGHT_COMMON = 50f;
        private const float WEIGHT_UNCOMMON = 30f;
        private const float WEIGHT_RARE = 15f;
        private const float WEIGHT_EPIC = 4f;
        private const float WEIGHT_LEGENDARY = 1f;

        private const float DEFAULT_DROP_FORCE = 5f;
        private const float DEFAULT_DROP_RADIUS = 1.5f;
        /// <summary>
        /// The weights add up to 100, so Common comes out about 50% of the time, Uncommon 30%, Rare
        /// 15%, Epic 4% and Legendary 1%; GetRandomItemByWeightedRarity sums them while walking the
        /// entries.
        /// </summary>
        private readonly Dictionary<ItemRarity, float> _rarityWeights = new()
        {
            { ItemRarity.Common, WEIGHT_COMMON },
            { ItemRarity.Uncommon, WEIGHT_UNCOMMON },
            { ItemRarity.Rare, WEIGHT_RARE },
            { ItemRarity.Epic, WEIGHT_EPIC },
            { ItemRarity.Legendary, WEIGHT_LEGENDARY }
        };

        void Awake()
        {
            // DontDestroyOnLoad keeps the first instance, and its child ItemLoader, alive across
            // scene loads.
            if (_instance == null)
            {
                _instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // The duplicate returns before CreateItemLoader, so only the surviving instance
                // ever owns a loader.
                Destroy(gameObject);
                return;
            }

            CreateItemLoader();
        }

        /// <summary>
        /// 等待物品加载完成
        /// </summary>
        IEnumerator Start()
        {
            if (NetworkManager.Singleton != null)
            {
                // Subscribing before the waits means a connection that arrives while items are
                // still loading still sets _isConnected.
                NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
            }

            if (ItemLoader != null)
            {
                yield return ItemLoader.AwaitInitialization();
            }
            else
            {
                // With no prefab-created loader, an existing scene loader is used without awaiting
                // its initialization; if none exists, startup stops and _isInitialized stays
                // false.
                ItemLoader = FindAnyObjectByType<ItemLoader>();
                if (ItemLoader == null) yield break;
            }

            // Ends once the local client's callback has fired, this process is a server (a host
            // included), or it is a connected client; the property pattern also fails while
            // Singleton is null, so the wait simply keeps polling.
            yield return new WaitUntil(() => _isConnected || NetworkManager.Singleton is { IsServer: true } or { IsConnectedClient: true });
            _isInitialized = true;

            // Only the server spawns the starting items; clients receive them through the network
            // spawn.
            if (_enableInitialSpawn && NetworkManager.Singleton.IsServer)
            {
                SpawnInitialItems();
            }
        }

        /// <summary>
        /// 创建物品加载器实例
        /// 确保只创建一次
        /// </summary>
        void CreateItemLoader()
        {
            // 防止重复创建
            if (ItemLoader != null)
            {
                Debug.LogWarning($"[{nameof(NetworkItemEntitySpawnerExtended)}] ItemLoader already exists");
                return;
            }

            // 实例化并配置加载器
            if (_itemLoaderPrefab != null)
            {
                ItemLoader = Instantiate(_itemLoaderPrefab);
                // The language is read as an int from the PlayerPrefs key "Locale", narrowed to
                // byte and cast to Language; a missing key gives GetInt's default of 0.
                ItemLoader.LocalizationLoader.Load((Language)(byte)PlayerPrefs.GetInt("Locale"));
                // Parenting ties the loader's lifetime to this persistent object.
                ItemLoader.transform.SetParent(transform);
                ItemLoader.name = "ItemLoader_Instance";
                Debug.Log($"[{nameof(NetworkItemEntitySpawnerExtended)}] ItemLoader created");
            }

        }

        /// <summary>
        /// 回收并重建ItemLoader（用于重新连接时）
        /// </summary>
        public void RecreateItemLoader()
        {
            // Cleanup has to run first, because CreateItemLoader returns early while an ItemLoader
            // reference is still set.
            Debug.Log($"[{nameof(NetworkItemEntitySpawnerExtended)}] RecreateItemLoader called");
            
            // 清除旧的ItemLoader
            CleanupItemLoader();
            
            // 创建新的ItemLoader
            CreateItemLoader();
            
            // 重置状态
            _isInitialized = false;
            _isConnected = false;
            
            // 重新初始化
            StopAllCoroutines();
            // StopAllCoroutines halts any startup or earlier reinitialization coroutine that is
            // still waiting, so only one wait-and-spawn sequence runs.
            StartCoroutine(ReinitializeAfterRecreation());
        }

        /// <summary>
        /// 清理ItemLoader实例
        /// </summary>
        public void CleanupItemLoader()
        {
            if (ItemLoader != null)
            {
                Debug.Log($"[{nameof(NetworkItemEntitySpawnerExtended)}] Cleaning up ItemLoader");
                // Destroy takes effect at the end of the frame, but the reference is cleared at
                // once so the next CreateItemLoader proceeds.
                Destroy(ItemLoader.gameObject);
                ItemLoader = null;
            }
            
            _isInitialized = false;
            _isConnected = false;
        }

        /// <summary>
        /// 重建ItemLoader后重新初始化
        /// </summary>
        IEnumerator ReinitializeAfterRecreation()
        {
            Debug.Log($"[{nameof(NetworkItemEntitySpawnerExtended)}] Reinitializing after ItemLoader recreation");
            
            if (NetworkManager.Singleton != null)
            {
                // Removing before adding keeps the handler from being registered twice, since
                // Start already subscribed it.
                NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
                NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
            }

            if (ItemLoader != null)
            {
                yield return ItemLoader.AwaitInitialization();
            }
            else
            {
                ItemLoader = FindAnyObjectByType<ItemLoader>();
                if (ItemLoader == null) yield break;
            }

            // Same exit conditions as the startup wait; _isConnected was reset, so it can only
            // come true again from a new local connection callback.
            yield return new WaitUntil(() => _isConnected || NetworkManager.Singleton is { IsServer: true } or { IsConnectedClient: true });
            _isInitialized = true;

            // 如果是服务器，重新生成初始物品
            if (_enableInitialSpawn && NetworkManager.Singleton.IsServer)
            {
                SpawnInitialItems();
            }
        }

        /// <summary>
        /// 客户端连接回调
        /// </summary>
        void OnClientConnected(ulong clientId)
        {
            // On the server this callback fires for every client that joins; only the local
            // client's own id counts.
            if (clientId == NetworkManager.Singleton.LocalClientId)
            {
                _isConnected = true;
            }
        }

        /// <summary>
        /// 生成初始物品（从大厅带入的物品补偿）
        /// 只生成药剂和装备，不生成碎片和金币
        /// 位置：右侧2个单位，小范围区域
        /// </summary>
        void SpawnInitialItems()
        {
            if (!_isInitialized || ItemLoader == null) return;

            // Items are split in two: anything ItemRules does not call consumable, including
            // fragments or coins, lands in the equipment group.
            var loadedItems = ItemLoader.ToList();
            
            // 按类型分类
            var consumables = new List<Item>();
            var equipments = new List<Item>();
            
            foreach (var item in loadedItems)
            {
                if (ItemRules.IsConsumable(item))
                    consumables.Add(item);
                else
                    equipments.Add(item);
            }

            // 生成药剂
            int spawnIndex = 0;
            // Picks are made with replacement, so the same item can come up twice; the count is
            // min(setting, group size), e.g. 2 equipment picks from a group of 1 yields 1.
            for (int i = 0; i < _initialConsumableCount && i < consumables.Count; i++)
            {
                var item = consumables[Random.Range(0, consumables.Count)];
                // spawnIndex carries on into the equipment coroutine; with the defaults the
                // consumable takes slot 0 and the equipment takes slots 1 and 2.
                SpawnInitialItemAtPosition(item, spawnIndex++);
            }

            // 生成装备（协程控制间隔）
            StartCoroutine(SpawnInitialEquipmentsCoroutine(equipments, spawnIndex));
        }

        /// <summary>
        /// 生成初始装备（协程控制间隔）
        /// </summary>
        IEnumerator SpawnInitialEquipmentsCoroutine(List<Item> equipments, int startIndex)
        {
            // Spawns are spaced 0.1 s apart; RecreateItemLoader's StopAllCoroutines would end this
            // loop early.
            for (int i = 0; i < _initialEquipmentCount && i < equipments.Count; i++)
            {
                var item = equipments[Random.Range(0, equipments.Count)];
                SpawnInitialItemAtPosition(item, startIndex + i);
                yield return new WaitForSeconds(0.1f); // 避免同时生成
            }
        }

        /// <summary>
        /// 在指定位置生成初始物品（右侧小范围）
        /// </summary>
        void SpawnInitialItemAtPosition(Item item, int index)
        {
            // 使用环形排列，避免重叠
            float angle = (index * 90f) * Mathf.Deg2Rad; // 每90度一个位置
            // Slots sit 90° apart on the XZ plane at this object's height, for example with radius
            // 3 and offset (2,0): slot 0 → (+5,0,0), slot 1 → (+2,0,+3), slot 2 → (−1,0,0); slot 4
            // wraps back onto slot 0.
            Vector3 spawnPosition = transform.position + new Vector3(
                Mathf.Cos(angle) * _initialSpawnRadius + _initialSpawnOffset.x,
                0f,
                Mathf.Sin(angle) * _initialSpawnRadius + _initialSpawnOffset.y
            );

            SpawnItemAt(item, spawnPosition);
        }

        /// <summary>
        /// 生成指定索引的实体
        /// </summary>
        public BaseNetworkItemEntity Spawn(int entityIndex, Transform parent = null)
        {
            // An out-of-range index gives null; the returned object is only instantiated, not
            // network-spawned.
            if (entityIndex < 0 || entityIndex >= _entities.Length)
            {
                return null;
            }

            var prefab = _entities[entityIndex];
            if (parent != null)
            {
                return Instantiate(prefab, parent);
            }
            else
            {
                return Instantiate(prefab);
            }
        }

        /// <summary>
        /// 生成物品实体到指定位置
        /// </summary>
        public NetworkItemEntity SpawnItemAt(Item item, Vector3 position, Vector3 force = default, ulong originalInstanceId = 0)
        {
            // Server only; clients and null items get null back.
            if (!NetworkManager.Singleton.IsServer)
            {
                return null;
            }

            if (item == null)
            {
                return null;
            }

            // 生成物品实体（索引0是物品实体）
            var networkEntity = Spawn(0) as NetworkItemEntity;
            if (networkEntity != null)
            {
                networkEntity.transform.position = position;
                
                // 绑定itemLoader
                networkEntity.BindItemLoader(ItemLoader);
                
                // 设置物品
                networkEntity.SetPendingItem(item);
                
                // 如果提供了原始InstanceId，预设它
                if (originalInstanceId != 0)
                {
                    var instanceIdComponent = networkEntity.GetComponent<NetworkItemInstanceId>();
                    if (instanceIdComponent != null)
                    {
                        // This has to be set before NetworkObject.Spawn, because
                        // NetworkItemInstanceId copies it in OnNetworkSpawn; 0 means the entity
                        // falls back to its own NetworkObjectId.
                        instanceIdComponent.ServerOnly_InstanceIdToPreserve = originalInstanceId;
                    }
                }

                // 显式调用NetworkObject.Spawn()
                var networkObject = networkEntity.GetComponent<Unity.Netcode.NetworkObject>();
                if (networkObject != null && !networkObject.IsSpawned)
                {
                    // Spawn(false) passes destroyWithScene = false, so the entity is not tied to
                    // scene unloading.
                    networkObject.Spawn(false);
                }

                // 应用物理力（如果有）
                if (force != Vector3.zero)
                {
                    // The force is applied after the network spawn, to whichever rigidbody
                    // ApplyPhysicsForce finds.
                    ApplyPhysicsForce(networkEntity.gameObject, force);
                }
            }

            return networkEntity;
        }

        /// <summary>
        /// 生成物品实体到指定位置（通过物品ID）
        /// </summary>
        public NetworkItemEntity SpawnItemById(string itemId, Vector3 position, Vector3 force = default)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return null;
            }

            // 获取物品
            if (ItemLoader == null)
            {
                return null;
            }

            try
            {
                // The indexer throws KeyNotFoundException for unknown ids, which is turned into a
                // null return.
                var item = ItemLoader[itemId];
                return SpawnItemAt(item, position, force);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// 生成死亡掉落物（带随机力和定时拾取）
        /// </summary>
        public NetworkItemEntity SpawnDroppedItem(string itemId, Vector3 dropPosition, ulong originalInstanceId = 0)
        {
            if (!Unity.Netcode.NetworkManager.Singleton.IsServer)
            {
                return null;
            }

            // 添加Y偏移
            Vector3 spawnPosition = dropPosition;
            // Drops are raised by _dropOffsetY above the given point; no force is passed, so they
            // are not pushed.
            spawnPosition.y += _dropOffsetY;

            // 获取物品
            Item item;
            try
            {
                item = ItemLoader[itemId];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }

            // 生成物品实体
            var entity = SpawnItemAt(item, spawnPosition, originalInstanceId: originalInstanceId);

            if (entity != null)
            {
                // 延迟拾取
                StartCoroutine(EnablePickupAfterDelay(entity, _dropPickupDelay));
            }

            return entity;
        }

        /// <summary>
        /// 生成随机物品（可选稀有度）
        /// </summary>
        public NetworkItemEntity SpawnRandomItemAt(Vector3 position, ItemRarity? rarity = null)
        {
            var items = ItemLoader.ToList();

            // 按稀有度筛选
            if (rarity.HasValue)
            {
                // With a rarity given, only items of that rarity are candidates; an empty result
                // gives null.
                items = items.Where(i => ItemRules.GetRarity(i) == rarity.Value).ToList();
            }

            if (items.Count == 0)
            {
                return null;
            }

            var item = items[Random.Range(0, items.Count)];
            return SpawnItemAt(item, position);
        }

        /// <summary>
        /// 批量生成物品（扇形散开）
        /// </summary>
        public List<NetworkItemEntity> SpawnMultipleItems(List<Item> items, Vector3 center, float radius = 1.5f)
        {
            var entities = new List<NetworkItemEntity>();
            for (int i = 0; i < items.Count; i++)
            {
                // 计算扇形位置
                float angle = (360f / items.Count) * i * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                Vector3 spawnPos = center + offset;

                var entity = SpawnItemAt(items[i], spawnPos);
                if (entity != null)
                {
                    entities.Add(entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// 根据怪物掉落概率生成掉落物
        /// </summary>
        public void DropMonsterLoot(Vector3 position, float dropChance = 0.3f, int maxItems = 2)
        {
            if (!Unity.Netcode.NetworkManager.Singleton.IsServer)
            {
                return;
            }

            // 概率检查
            if (Random.value > dropChance)
            {
                return;
            }

            // 随机确定掉落数量
            int dropCount = Random.Range(1, maxItems + 1);

            // 随机选择掉落物
            var droppedItems = new List<NetworkItemEntity>();
            for (int i = 0; i < dropCount; i++)
            {
                // A rarity with no eligible items returns null and that drop slot is skipped.
                var item = GetRandomItemByWeightedRarity();
                if (item != null)
                {
                    // 为多个掉落物添加随机偏移，避免重叠
                    Vector3 dropPosition = position;
                    // A single drop stays exactly at the given position.
                    if (dropCount > 1)
                    {
                        Vector2 randomOffset = Random.insideUnitCircle * _dropRadius;
                        dropPosition += new Vector3(randomOffset.x, 0, randomOffset.y);
                    }

                    var entity = SpawnItemAt(item, dropPosition);
                    if (entity != null)
                    {
                        droppedItems.Add(entity);
                        // 延迟拾取
                        StartCoroutine(EnablePickupAfterDelay(entity, _dropPickupDelay));
                    }
                }
            }

            if (droppedItems.Count > 0)
            {
                Debug.Log($"[Monster Loot] Dropped {droppedItems.Count} items at {position}");
            }
        }

        /// <summary>
        /// 根据权重随机选择稀有度
        /// </summary>
        Item GetRandomItemByWeightedRarity()
        {
            float totalWeight = _rarityWeights.Values.Sum();
            // Example: randomValue 72 passes the Common bound (50) but not the Uncommon one (80),
            // so an Uncommon item is picked.
            float randomValue = Random.value * totalWeight;

            float cumulativeWeight = 0f;
            foreach (var kvp in _rarityWeights)
            {
                cumulativeWeight += kvp.Value;
                if (randomValue <= cumulativeWeight)
                {
                    return GetRandomItemByRarity(kvp.Key);
                }
            }

            // 默认返回普通物品
            return GetRandomItemByRarity(ItemRarity.Common);
        }

        /// <summary>
        /// 按稀有度随机选择物品（排除ItemID 29）
        /// </summary>
        Item GetRandomItemByRarity(ItemRarity rarity)
        {
            if (ItemLoader == null)
            {
                return null;
            }

            // 排除ItemID 29（不应该掉落的物品）
            string excludedItemId = "29";
            var itemsOfRarity = ItemLoader
                .Where(item => ItemRules.GetRarity(item) == rarity && item.Id != excludedItemId)
                .ToList();

            if (itemsOfRarity.Count == 0)
            {
                Debug.LogWarning($"[NetworkItemEntitySpawnerExtended] No items found for rarity {rarity}");
                return null;
            }

            return itemsOfRarity[Random.Range(0, itemsOfRarity.Count)];
        }

        /// <summary>
        /// 掉落特定物品（可设置概率）
        /// </summary>
        public void DropSpecificItems(Vector3 position, string[] itemIds, float dropChance = 0.5f)
        {
            if (!NetworkManager.Singleton.IsServer || itemIds.Length == 0)
            {
                return;
            }

            if (Random.value > dropChance)
            {
                return;
            }

            // One id is chosen uniformly; SpawnDroppedItem then adds the height offset and the
            // pickup delay, and returns without spawning if the id is unknown.
            string selectedItemId = itemIds[Random.Range(0, itemIds.Length)];
            SpawnDroppedItem(selectedItemId, position);
        }

        /// <summary>
        /// 应用物理力
        /// </summary>
        void ApplyPhysicsForce(GameObject obj, Vector3 force)
        {
            // A Rigidbody2D takes priority and receives only the force's x and y; a 3D Rigidbody
            // is used only when no 2D body exists, and an object with neither is left alone.
            var rb2d = obj.GetComponent<Rigidbody2D>();
            if (rb2d != null)
            {
                rb2d.AddForce(new Vector2(force.x, force.y), ForceMode2D.Impulse);
            }
            else
            {
                // 如果是3D物体
                var rb = obj.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.AddForce(force, ForceMode.Impulse);
                }
            }
        }

        /// <summary>
        /// 延迟启用拾取
        /// </summary>
        IEnumerator EnablePickupAfterDelay(NetworkItemEntity entity, float delay)
        {
            var collider = entity.GetComponent<Collider2D>();
            if (collider != null)
            {
                collider.enabled = false;
                yield return new WaitForSeconds(delay);
                // Unity's null check catches an entity destroyed during the delay; entities
                // without a Collider2D skip the delay entirely.
                if (entity != null && collider != null)
                {
                    collider.enabled = true;
                }
            }
        }

        /// <summary>
        /// 调试：清除所有物品
        /// </summary>
        [ContextMenu("Clear All Items")]
        public void ClearAllItems()
        {
            if (!NetworkManager.Singleton.IsServer)
            {
                return;
            }

            // Server only; Despawn(true) also destroys each spawned item.
            var items = FindObjectsByType<NetworkItemEntity>(FindObjectsSortMode.None);
            foreach (var item in items)
            {
                if (item.NetworkObject != null && item.NetworkObject.IsSpawned)
                {
                    item.NetworkObject.Despawn(true);
                }
            }
        }

        void OnDestroy()
        {
            if (NetworkManager.Singleton != null)
            {
                // Unsubscribing keeps the NetworkManager from calling a destroyed component.
                NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            }

            if (ItemLoader != null)
            {
                Destroy(ItemLoader.gameObject);
            }
            // Only the instance stored in _instance clears it, so a destroyed duplicate leaves the
            // live singleton in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
