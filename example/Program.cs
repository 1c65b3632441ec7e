/*
 * The host's part, and no more: loads the loot add-on, starts the plug-in the way the mod loader
 * does, adds the game's prefabs and raises the prefabs event, makes three traders and a player with
 * an inventory, then runs one command a line from standard input until quit or end of input.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using Meltemex.EtchedRunes;
using UnityEngine;
using Object = UnityEngine.Object;

// Brings the loot add-on's assembly into the process before the plug-in starts, as the loader's
// process would already have it.
Assembly.Load("EpicLoot");
// Adding the component builds the plug-in, whose base opens its settings file under the working
// directory, then runs its Awake.
GameObject pluginHost = new GameObject("BepInEx_Manager");
pluginHost.AddComponent<EtchedRunesPlugin>();

// One runestone prefab per tier, such as EtchedRunestoneRare named "Etched Runestone (Rare)".
foreach (string tier in new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic" })
{
    AddPrefab("EtchedRunestone" + tier, "Etched Runestone (" + tier + ")", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, 0f);
}
AddPrefab("Stone", "Stone", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, 0f);
AddPrefab("HelmetIron", "Iron helmet", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, 0f);
AddPrefab("ArmorIronChest", "Iron scale mail", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None, 0f);
AddPrefab("ShieldIronTower", "Iron tower shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, 1f);
AddPrefab("ShieldBronzeBuckler", "Bronze buckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, 2.5f);
AddPrefab("Battleaxe", "Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 0f);
AddPrefab("BowFineWood", "Fine bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 0f);
// Raised only once every prefab above is registered, so handlers can find each one by name.
PrefabManager.InvokeOnVanillaPrefabsAvailable();

// Keys ignore case, so "shop haldor" works; MakeTrader needs its prefab registered, hence this
// comes after the prefabs.
Dictionary<string, Trader> traders = new Dictionary<string, Trader>(StringComparer.OrdinalIgnoreCase)
{
    ["Haldor"] = MakeTrader("Haldor", "HelmetIron", 250),
    ["Hildir"] = MakeTrader("Hildir", "ArmorIronChest", 400),
    ["BogWitch"] = MakeTrader("BogWitch", "BowFineWood", 300)
};
Humanoid player = new GameObject("Player").AddComponent<Humanoid>();
// An 8 by 4 grid; inv and FindInInventory hard-code the same bounds.
Inventory inventory = new Inventory(8, 4);

string line;
while ((line = Console.ReadLine()) != null)
{
    // The command word plus the rest of the line, so an argument may hold spaces; with no rest the
    // argument is empty.
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg = words.Length > 1 ? words[1].Trim() : "";
    // Checked before the switch, where a break would leave only the switch and not the loop.
    if (words[0] == "quit") break;
    switch (words[0])
    {
        case "shop":
            if (!traders.TryGetValue(arg, out Trader trader))
            {
                Console.WriteLine("Unknown trader: " + arg);
                break;
            }
            // Lists what GetAvailableItems returns, not m_items; newlines in descriptions are
            // flattened to keep one output line per trade.
            foreach (Trader.TradeItem trade in trader.GetAvailableItems())
            {
                ItemDrop.ItemData.SharedData shared = trade.m_prefab.m_itemData.m_shared;
                Console.WriteLine(trade.m_prefab.name + " | " + shared.m_name + " | price " + trade.m_price + " | stack " + trade.m_stack + " | " + shared.m_description.Replace("\n", " "));
            }
            break;
        case "buy":
            // Always searches Haldor's list, matching the prefab name exactly; the price is
            // printed but no coins are counted.
            Trader.TradeItem bought = traders["Haldor"].GetAvailableItems().Find(t => t.m_prefab.name == arg);
            if (bought == null)
            {
                Console.WriteLine("Unknown prefab: " + arg);
                break;
            }
            // As on purchase: a copy of the item data with its drop prefab and the trade's stack.
            ItemDrop.ItemData purchase = bought.m_prefab.m_itemData.Clone();
            // PrefabName reads this later, so inv and use find the item by its prefab's name.
            purchase.m_dropPrefab = bought.m_prefab.gameObject;
            purchase.m_stack = bought.m_stack;
            Console.WriteLine(inventory.AddItem(purchase) ? "Bought " + arg + " for " + bought.m_price + " coins." : "Inventory full.");
            break;
        case "spawn":
            GameObject prefab = PrefabManager.Instance.GetPrefab(arg);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                Console.WriteLine("Unknown prefab: " + arg);
                break;
            }
            // The copy gets its own ItemData, whose m_dropPrefab still points at the prefab, so it
            // lists under that name.
            GameObject drop = Object.Instantiate(prefab);
            Console.WriteLine(inventory.AddItem(drop.GetComponent<ItemDrop>().m_itemData) ? "Picked up " + arg + "." : "Inventory full.");
            // Only the drop's components go; the item data stays in the inventory.
            Object.Destroy(drop);
            break;
        case "use":
            ItemDrop.ItemData used = FindInInventory(arg);
            if (used == null)
            {
                Console.WriteLine("Unknown prefab: " + arg);
                break;
            }
            player.UseItem(inventory, used, true);
            break;
        case "inv":
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Row by row, the order in which AddItem fills slots; "none" marks an item
                    // with no stored magic.
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    if (item == null) continue;
                    Console.WriteLine("(" + x + "," + y + ") " + PrefabName(item) + " | " + item.m_shared.m_name + " | stack " + item.m_stack + " | magic " + (EpicLoot.API.GetMagicItemJson(item) ?? "none"));
                }
            }
            break;
        default:
            Console.WriteLine("Unknown command: " + words[0]);
            break;
    }
}
Object.Destroy(pluginHost);

// ItemDrop's Awake, run inside AddComponent, points m_dropPrefab at this prefab; a later prefab
// with the same name replaces it.
void AddPrefab(string name, string itemName, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float parryBonus)
{
    GameObject prefab = new GameObject(name);
    ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_name = itemName;
    shared.m_itemType = type;
    shared.m_skillType = skill;
    shared.m_timedBlockBonus = parryBonus;
    PrefabManager.Instance.AddPrefab(prefab);
}

// The entry keeps stack 1 and no global key, so GetAvailableItems returns it; an unregistered
// prefab name throws here.
Trader MakeTrader(string name, string prefab, int price)
{
    Trader trader = new GameObject(name).AddComponent<Trader>();
    trader.m_items.Add(new Trader.TradeItem { m_prefab = PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>(), m_price = price });
    return trader;
}

// The first item in row-major order whose prefab name matches exactly, or null.
ItemDrop.ItemData FindInInventory(string prefab)
{
    for (int y = 0; y < 4; y++)
    {
        for (int x = 0; x < 8; x++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            if (item != null && PrefabName(item) == prefab) return item;
        }
    }
    return null;
}

// Strips "(Clone)", so an item dropping as "Stone(Clone)" reads as "Stone".
string PrefabName(ItemDrop.ItemData item)
{
    return item.m_dropPrefab.name.Replace("(Clone)", "");
}
