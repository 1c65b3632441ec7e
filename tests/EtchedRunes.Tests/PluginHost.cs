/*
 * Starts the plug-in once per run, as the loader does, over a saved settings file that overrides
 * some defaults, and adds the game's prefabs as the host does (the Mythic tier left out, so that
 * registration has to fall back). The helpers play the game's side: gear, purchases, traders.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using Meltemex.EtchedRunes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EtchedRunes.Tests
{
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginHost>
    {
    }

    public sealed class PluginHost
    {
        public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "Meltemex.EtchedRunes.cfg");

        private const string SavedSettings = @"
[1 - Riches / Magic]
Enabled = false
[1 - Riches / Rare]
Price = 0
Stack = 0
[2 - Set Runes / Thor_Maul]
DisplayName = Hammer Rune
BasePrefab = EtchedRunestoneMythic
[2 - Set Runes / Loki_Knife]
Enabled = false
[2 - Set Runes / Egil_Bow]
LegendaryID =
[2 - Set Runes / Heimdall_Chest]
AllowedItemTypes = Cuirass, Tunic
[2 - Set Runes / Svalinn_Shield]
Price = 1234
";

        public readonly GameObject Host = new GameObject("BepInEx_Manager");

        public PluginHost()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, SavedSettings);
            Assembly.Load("EpicLoot");
            Host.AddComponent<EtchedRunesPlugin>();
            foreach (string tier in new[] { "Magic", "Rare", "Epic", "Legendary" })
            {
                GameObject prefab = new GameObject("EtchedRunestone" + tier);
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Etched Runestone (" + tier + ")";
                PrefabManager.Instance.AddPrefab(prefab);
            }
            GameObject stone = new GameObject("Stone");
            stone.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            PrefabManager.Instance.AddPrefab(stone);
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
        }

        public static Humanoid Player { get; } = new GameObject("Player").AddComponent<Humanoid>();

        public static GameObject Prefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            Assert.NotNull(prefab);
            return prefab;
        }

        public static ItemDrop.ItemData PrefabData(string name)
        {
            return Prefab(name).GetComponent<ItemDrop>().m_itemData;
        }

        /// <summary>An item as the game hands it over on purchase: a copy of the prefab's data with its drop prefab.</summary>
        public static ItemDrop.ItemData Bought(string name)
        {
            ItemDrop.ItemData item = PrefabData(name).Clone();
            item.m_dropPrefab = Prefab(name);
            return item;
        }

        public static ItemDrop.ItemData Gear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None, float parryBonus = 0f)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_timedBlockBonus = parryBonus;
            return item;
        }

        /// <summary>A trader with an entry locked behind a global key, then its own entry.</summary>
        public static Trader MakeTrader(string name)
        {
            Trader trader = new GameObject(name).AddComponent<Trader>();
            ItemDrop stone = Prefab("Stone").GetComponent<ItemDrop>();
            trader.m_items.Add(new Trader.TradeItem { m_prefab = stone, m_requiredGlobalKey = "defeated_bonemass" });
            trader.m_items.Add(new Trader.TradeItem { m_prefab = stone, m_price = 5 });
            return trader;
        }

        /// <summary>What the action prints: log lines and the game's messages.</summary>
        public static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }
    }
}
