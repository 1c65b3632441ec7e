/*
 * Extends the list that a trader's GetAvailableItems returns, adding Riches items and legendary
 * runes for the merchant that IsHaldor accepts. Riches entries are found by matching each enabled
 * config object to the prefab name RichesRuneManager registered for it, while rune entries use the
 * configured prefab names directly. Each entry clones the first existing trade item when there is
 * one, then sets prefab, price, stack and an empty required key, and blanks any null string
 * fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Meltemex.EtchedRunes.Patches
{
    /// <summary>
    /// Adds Riches-magic items and etched set runes to Haldor's shop.
    /// </summary>
    [HarmonyPatch]
    static class TraderPatches
    {
        /// <summary>
        /// The postfix edits the returned list in place, so the added entries appear alongside the
        /// trader's own.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        static void GetAvailableItems_Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (__instance == null || __result == null) return;
            if (!ModConfig.Enabled.Value) return;
            if (!IsHaldor(__instance)) return;

            // Any exception is logged and swallowed, so the shop still opens with whatever entries
            // were added before it.
            try
            {
                // The trader's first entry is the template for every added trade; with an empty
                // list, new TradeItem objects are used instead.
                Trader.TradeItem template = __result.Count > 0 ? __result[0] : null;

                if (ModConfig.SellRichesAtHaldor.Value)
                {
                    foreach (RichesItemConfig def in ModConfig.RichesItems)
                    {
                        if (!ModConfig.IsRichesEnabled(def)) continue;
                        string prefab = FindRegisteredRichesPrefab(def);
                        if (!string.IsNullOrEmpty(prefab))
                            AddTrade(__result, prefab, def.Price.Value, def.Stack.Value, template);
                    }
                }

                if (ModConfig.SellSetRunesAtHaldor.Value)
                {
                    foreach (LegendaryRuneDef def in ModConfig.LegendaryRunes)
                    {
                        if (!ModConfig.IsLegendaryEnabled(def)) continue;
                        AddTrade(__result, def.PrefabName, def.Price.Value, def.Stack.Value, template);
                    }
                }
            }
            catch (Exception ex)
            {
                EtchedRunesPlugin.Log.LogError("Trader patch failed: " + ex);
            }
        }

        private static bool IsHaldor(Trader trader)
        {
            if (trader == null) return false;
            string traderName = trader.name ?? "";
            // A name containing Haldor always passes; otherwise any name containing Trader passes
            // unless it also contains Hildir or BogWitch. E.g. Trader(Clone) qualifies.
            if (traderName.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (traderName.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0 &&
                traderName.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) < 0 &&
                traderName.IndexOf("BogWitch", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            return false;
        }

        private static string FindRegisteredRichesPrefab(RichesItemConfig cfg)
        {
            // A linear search by reference identity: the config object itself must be the
            // registered value, so an equal copy would not match. Configs never registered return
            // null, which AddTrade ignores.
            foreach (KeyValuePair<string, RichesItemConfig> kv in RichesRuneManager.Registered)
            {
                if (ReferenceEquals(kv.Value, cfg)) return kv.Key;
            }
            return null;
        }

        private static void AddTrade(List<Trader.TradeItem> list, string prefabName, int price, int stack, Trader.TradeItem template)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            // Missing prefabs, and prefabs without usable item data, are skipped silently.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) return;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;

            Trader.TradeItem trade;
            if (template != null)
            {
                // MemberwiseClone is protected, so it is reached through reflection; the clone is
                // shallow and keeps every template field not overwritten below.
                System.Reflection.MethodInfo cloneMethod = typeof(Trader.TradeItem).GetMethod(
                    "MemberwiseClone",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (cloneMethod != null)
                {
                    trade = cloneMethod.Invoke(template, null) as Trader.TradeItem;
                }
                else
                {
                    trade = null;
                }
                if (trade == null) trade = new Trader.TradeItem();
            }
            else
            {
                trade = new Trader.TradeItem();
            }

            trade.m_prefab = drop;
            // Price and stack are clamped to at least 1; e.g. a configured price of 0 sells for 1.
            trade.m_price = Mathf.Max(1, price);
            trade.m_stack = Mathf.Max(1, stack);
            // Clears any required global key copied from the template.
            trade.m_requiredGlobalKey = "";

            EnsureStringsNotNull(trade);

            list.Add(trade);
        }

        /// <summary>Replaces null string fields of the trade item with empty strings.</summary>
        private static void EnsureStringsNotNull(Trader.TradeItem trade)
        {
            if (trade == null) return;
            // Non-public fields are included, so every string field on the trade item, whether
            // copied or new, ends up non-null.
            System.Reflection.FieldInfo[] fields = typeof(Trader.TradeItem).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(string)) continue;
                object v = fields[i].GetValue(trade);
                if (v == null) fields[i].SetValue(trade, "");
            }
        }
    }
}
