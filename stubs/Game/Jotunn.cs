/*
 * Stand-in for the mod library (Jotunn), written from what src/ calls: its GUID, the network
 * compatibility attribute, a prefab registry over the game's prefabs and added items with the
 * event raised once the game's prefabs exist, and custom items cloned from a base prefab.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Minor
    }

    /// <summary>Read by the multiplayer handshake, which is not part of this stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforcement, VersionStrictness versionStrictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        /// <summary>When set, replaces the cloned item's name.</summary>
        public string Name { get; set; }

        /// <summary>When set, replaces the cloned item's description.</summary>
        public string Description { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Clones the base prefab under the new name, with its own item data and its own copy of
        /// the shared data, and applies the config's name and description.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop.ItemData data = ItemPrefab.GetComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = ItemPrefab;
            data.m_shared = data.m_shared.Clone();
            if (itemConfig.Name != null) data.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) data.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        public GameObject GetPrefab(string name)
        {
            return prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        /// <summary>Makes a prefab findable by its name; the host adds the game's prefabs this way.</summary>
        public void AddPrefab(GameObject prefab)
        {
            prefabs[prefab.name] = prefab;
        }

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }
    }
}
