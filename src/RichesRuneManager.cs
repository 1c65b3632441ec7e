/*
 * Registers extra runestone items cloned from existing runestone prefabs, one for each enabled
 * configured entry, and gives each clone Epic Loot magic with a configured effect, value and
 * rarity. Epic Loot is reached only through reflection. Types are looked up by name in the loaded
 * EpicLoot assembly, and each write tries several entry points in turn: the API JSON call, then
 * ApplyMagicToItemData, then building and saving a MagicItem. RegisterAll fills the Registered
 * map, which links generated prefab names back to their config, and TryApplyMagicData later uses
 * it to write the magic onto matching item instances. The same entry point also removes magic from
 * plain stones or material items that Epic Loot reports as magic. Reflective calls are wrapped in
 * try/catch blocks, so a missing or changed Epic Loot member leads to a log line or a false result
 * instead of an escaping exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Meltemex.EtchedRunes
{
    /// <summary>
    /// Creates full runestone items that already contain Riches (or another configured effect)
    /// as Epic Loot magic on the item.
    /// </summary>
    public static class RichesRuneManager
    {
        /// <summary>
        /// Maps each generated prefab name (e.g. "EtchedRunestoneEpic_Orge_1") to the config it was
        /// built from. Keys are compared case-sensitively, and a repeated name overwrites the
        /// earlier entry. IsOurShopRune and FindConfig depend on this map, so items are recognised
        /// only after RegisterAll has run.
        /// </summary>
        public static readonly Dictionary<string, RichesItemConfig> Registered =
            new Dictionary<string, RichesItemConfig>();

        /// <summary>
        /// Reads the plugin's log on every access rather than caching it.
        /// </summary>
        private static ManualLogSource Logger { get { return EtchedRunesPlugin.Log; } }

        /// <summary>
        /// Needs the base runestone prefabs to be known to PrefabManager, because an entry whose
        /// configured prefab and all fallbacks are missing is skipped with an error.
        /// </summary>
        public static void RegisterAll()
        {
            // Counts only enabled configs, so the numbers in generated names have no gaps. With A
            // disabled and B and C enabled, B gets _Orge_1 and C gets _Orge_2. Enabling or
            // disabling an entry can therefore change the names of later ones.
            int index = 0;
            foreach (RichesItemConfig cfg in ModConfig.RichesItems)
            {
                if (!ModConfig.IsRichesEnabled(cfg))
                {
                    continue;
                }
                index++;
                // A failure in one entry is logged with its label and does not stop the remaining
                // entries from registering.
                try
                {
                    RegisterOne(cfg, index);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Riches rune register failed (" + cfg.Label + "): " + ex);
                }
            }
        }

        private static void RegisterOne(RichesItemConfig cfg, int index)
        {
            string basePrefab = cfg.Prefab.Value;
            // If the configured base prefab is not loaded, the fallbacks below are tried in this
            // order. The first one found replaces basePrefab, so the generated name also uses it
            // (e.g. "EtchedRunestoneMagic_Orge_2").
            GameObject runePrefab = PrefabManager.Instance.GetPrefab(basePrefab);
            if (runePrefab == null)
            {
                string[] fallbacks = new string[] { "EtchedRunestoneMagic", "EtchedRunestoneRare", "EtchedRunestoneEpic",
                    "EtchedRunestoneLegendary", "EtchedRunestoneMythic" };
                foreach (string fb in fallbacks)
                {
                    runePrefab = PrefabManager.Instance.GetPrefab(fb);
                    if (runePrefab != null)
                    {
                        Logger.LogWarning("Riches base prefab '" + basePrefab + "' missing, fallback: " + fb);
                        basePrefab = fb;
                        break;
                    }
                }
            }
            // Null here means neither the configured prefab nor any fallback exists. Nothing is
            // registered, and the index for this entry has still been consumed.
            if (runePrefab == null)
            {
                Logger.LogError("No base prefab for Riches item " + cfg.Label + " – skipped.");
                return;
            }

            string prefabName = basePrefab + "_Orge_" + index;
            string effectName = DisplayEffectName(cfg.Enchantment.Value);
            // Only the Riches effect shows its number in the description. Riches at value 5 with
            // rarity Epic gives "Pre-etched: Riches 5 [Epic]. Use at the Enchanting Table.", while
            // an Air Jump entry gets no number.
            string suffix = IsNumericEffect(cfg.Enchantment.Value)
                ? (" " + cfg.EnchantmentValue.Value)
                : "";
            string desc = "Pre-etched: " + effectName + suffix +
                " [" + cfg.Rarity.Value + "]. Use at the Enchanting Table.";

            ItemConfig itemCfg = new ItemConfig();
            itemCfg.Description = desc;

            // CustomItem with a base prefab name creates a copy of that prefab under prefabName.
            // The config is then recorded in Registered under the same name, which is the key
            // every later lookup uses.
            CustomItem customRune = new CustomItem(prefabName, basePrefab, itemCfg);
            ItemManager.Instance.AddItem(customRune);
            Registered[prefabName] = cfg;
            Logger.LogInfo("Registered etched runestone: " + prefabName + " -> " + effectName + " " +
                cfg.EnchantmentValue.Value);

            // The built prefab's ItemData gets itself as drop prefab, so GetPrefabName on that
            // data returns the generated name and IsOurShopRune can match it. The magic is then
            // written onto the prefab's item data. If the prefab cannot be fetched here, the item
            // stays registered without magic until TryApplyMagicData handles an instance.
            GameObject built = PrefabManager.Instance.GetPrefab(prefabName);
            if (built != null)
            {
                ItemDrop drop = built.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null)
                {
                    drop.m_itemData.m_dropPrefab = built;
                    ApplyEtchedMagic(drop.m_itemData, cfg);
                }
            }
        }

        /// <summary>Strips stray magic, or applies the etched magic to a registered rune.</summary>
        public static void TryApplyMagicData(ItemDrop.ItemData item)
        {
            // The strip check runs before the ownership check. Any resolved name containing
            // "_Orge_" or a runestone marker is exempt from stripping, so registered runes never
            // reach StripMagic.
            if (item == null)
            {
                return;
            }
            if (ShouldStripIllegalMagic(item))
            {
                StripMagic(item);
                return;
            }
            if (!IsOurShopRune(item))
            {
                return;
            }
            RichesItemConfig cfg = FindConfig(item);
            if (cfg == null)
            {
                return;
            }
            // Skipping items that already carry the configured effect keeps repeated calls on the
            // same item from rewriting its magic each time.
            if (AlreadyHasEtchedEffect(item, cfg))
            {
                return;
            }
            ApplyEtchedMagic(item, cfg);
        }

        /// <summary>Only runestones registered by this manager.</summary>
        public static bool IsOurShopRune(ItemDrop.ItemData item)
        {
            // Requires both the "_Orge_" marker (any case) and an exact, case-sensitive key in
            // Registered. A name like "etchedrunestoneepic_orge_1" passes the first check but
            // fails the second.
            string prefabName = GetPrefabName(item);
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }
            if (prefabName.IndexOf("_Orge_", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            return Registered.ContainsKey(prefabName);
        }

        /// <summary>
        /// Prefers the drop prefab's name and falls back to the shared item name when that is
        /// missing or empty. The "(Clone)" suffix is removed, so
        /// "EtchedRunestoneEpic_Orge_1(Clone)" resolves to "EtchedRunestoneEpic_Orge_1". Returns
        /// null when neither name is set.
        /// </summary>
        private static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            string prefabName = null;
            if (item.m_dropPrefab != null)
            {
                prefabName = item.m_dropPrefab.name;
            }
            if (string.IsNullOrEmpty(prefabName) && item.m_shared != null)
            {
                prefabName = item.m_shared.m_name;
            }
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            return prefabName.Replace("(Clone)", "").Trim();
        }

        /// <summary>Strip magic from stones or other materials that wrongly became magic.</summary>
        private static bool ShouldStripIllegalMagic(ItemDrop.ItemData item)
        {
            // The marker checks below exempt anything with a rune-related name. Only the remaining
            // items go on to the stone or material test.
            string prefabName = GetPrefabName(item);
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }
            if (prefabName.IndexOf("_Orge_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (prefabName.IndexOf("Meltemex_LegRune", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (prefabName.IndexOf("Runestone", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (prefabName.IndexOf("EtchedRune", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            // Only strip stones or materials that EpicLoot reports as magic.
            bool looksLikeStone = prefabName.Equals("Stone", StringComparison.OrdinalIgnoreCase) ||
                prefabName.Equals("$item_stone", StringComparison.OrdinalIgnoreCase);
            bool isMaterialType = item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
            // An item qualifies when it is named exactly "Stone" or "$item_stone", or when its
            // shared data marks it as a Material under any name. ItemLooksMagic then decides.
            if (!looksLikeStone && !isMaterialType)
            {
                return false;
            }
            return ItemLooksMagic(item);
        }

        /// <summary>
        /// Asks Epic Loot's API through reflection. IsMagicItem is preferred, and IsEpicLootItem is
        /// used only when the former is absent. If that call does not return true, the item's magic
        /// JSON is searched for "EffectType" in any case. A missing Epic Loot, missing methods or
        /// any thrown exception all yield false, so the item is left untouched.
        /// </summary>
        private static bool ItemLooksMagic(ItemDrop.ItemData item)
        {
            try
            {
                Type api = FindType("EpicLoot.API");
                if (api == null)
                {
                    return false;
                }
                MethodInfo mi = api.GetMethod("IsMagicItem", BindingFlags.Public | BindingFlags.Static) ??
                    api.GetMethod("IsEpicLootItem", BindingFlags.Public | BindingFlags.Static);
                if (mi != null)
                {
                    object result = mi.Invoke(null, new object[] { item });
                    if (result is bool && (bool)result)
                    {
                        return true;
                    }
                }
                MethodInfo getJson = api.GetMethod("GetMagicItemJson", BindingFlags.Public | BindingFlags.Static);
                if (getJson != null)
                {
                    string json = getJson.Invoke(null, new object[] { item }) as string;
                    if (!string.IsNullOrEmpty(json) && json.IndexOf("EffectType", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Tries removal strategies in turn and stops at the first invocation that does not throw.
        /// The order is the four ItemDataExtensions methods as listed, then SaveMagicItem with a
        /// null magic item, then API.ApplyMagicItemJson with an empty string. Only a failure in
        /// that last step reaches the outer catch and is logged; earlier failures are skipped
        /// silently.
        /// </summary>
        private static void StripMagic(ItemDrop.ItemData item)
        {
            try
            {
                Type ext = FindType("EpicLoot.ItemDataExtensions");
                if (ext != null)
                {
                    string[] names = new string[] { "RemoveMagicItem", "ClearMagicItem", "DeleteMagicItem", "MakeNonMagic" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        MethodInfo mi = ext.GetMethod(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (mi == null)
                        {
                            continue;
                        }
                        try
                        {
                            mi.Invoke(null, new object[] { item });
                            Logger.LogInfo("Stripped illegal magic via " + names[i] + " from " + GetPrefabName(item));
                            return;
                        }
                        catch
                        {
                        }
                    }
                    // Reached only when none of the named removal methods exists or each one that
                    // exists threw.
                    MethodInfo save = ext.GetMethod("SaveMagicItem", BindingFlags.Public | BindingFlags.Static);
                    if (save != null)
                    {
                        try
                        {
                            save.Invoke(null, new object[] { item, null });
                            Logger.LogInfo("Stripped illegal magic via SaveMagicItem(null) from " + GetPrefabName(item));
                            return;
                        }
                        catch
                        {
                        }
                    }
                }
                // Last resort, reached when ItemDataExtensions is not found, SaveMagicItem is
                // absent, or its call threw.
                Type api = FindType("EpicLoot.API");
                if (api != null)
                {
                    MethodInfo applyJson = api.GetMethod("ApplyMagicItemJson", BindingFlags.Public | BindingFlags.Static);
                    if (applyJson != null)
                    {
                        applyJson.Invoke(null, new object[] { item, "" });
                        Logger.LogInfo("Stripped illegal magic via empty JSON from " + GetPrefabName(item));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("StripMagic failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks through API.ItemHasMagicEffect with the resolved effect name first. It then
        /// searches the magic JSON for "EffectType":"&lt;name&gt;" in compact form with exact case.
        /// Any failure counts as not present, so TryApplyMagicData goes on to write the magic.
        /// </summary>
        private static bool AlreadyHasEtchedEffect(ItemDrop.ItemData item, RichesItemConfig cfg)
        {
            string effectType = ResolveEffectType(cfg.Enchantment.Value);
            try
            {
                Type api = FindType("EpicLoot.API");
                if (api == null)
                {
                    return false;
                }
                MethodInfo miHas = api.GetMethod("ItemHasMagicEffect", BindingFlags.Public | BindingFlags.Static);
                if (miHas != null)
                {
                    object has = miHas.Invoke(null, new object[] { item, effectType, true });
                    if (has is bool && (bool)has)
                    {
                        return true;
                    }
                }
                MethodInfo miJson = api.GetMethod("GetMagicItemJson", BindingFlags.Public | BindingFlags.Static);
                if (miJson != null)
                {
                    string json = miJson.Invoke(null, new object[] { item }) as string;
                    if (!string.IsNullOrEmpty(json) && json.IndexOf("\"EffectType\":\"" + effectType + "\"") >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Looks up Registered with the drop prefab name first, then the shared item name, each
        /// with "(Clone)" removed and trimmed. Unlike GetPrefabName, it also tries the shared name
        /// when the drop prefab name is set but not registered. Returns null when neither matches.
        /// </summary>
        private static RichesItemConfig FindConfig(ItemDrop.ItemData item)
        {
            string[] candidates = new string[2];
            if (item.m_dropPrefab != null)
            {
                candidates[0] = item.m_dropPrefab.name;
            }
            if (item.m_shared != null)
            {
                candidates[1] = item.m_shared.m_name;
            }
            for (int i = 0; i < candidates.Length; i++)
            {
                string name = candidates[i];
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                name = name.Replace("(Clone)", "").Trim();
                RichesItemConfig found;
                if (Registered.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        // -------------------------------------------------------------------
        // Magic writing (EpicLoot API / ItemDataExtensions reflection)
        // -------------------------------------------------------------------

        private static void ApplyEtchedMagic(ItemDrop.ItemData item, RichesItemConfig cfg)
        {
            // Tries three writers in order and stops at the first that reports success.
            // TryApplyViaApiJson handles its own invoke errors. An exception from either of the
            // other two lands in the catch below, which logs it and leaves any writer after it
            // untried.
            try
            {
                string effectType = ResolveEffectType(cfg.Enchantment.Value);
                float value = cfg.EnchantmentValue.Value;
                string rarityName = cfg.Rarity.Value;

                if (TryApplyViaApiJson(item, effectType, value, rarityName))
                {
                    return;
                }
                if (TryApplyMagicToItemData(item, effectType, value, rarityName))
                {
                    return;
                }
                if (TrySaveMagicItem(item, effectType, value, rarityName))
                {
                    return;
                }
                Logger.LogWarning("Could not apply etched magic for " + effectType + " / " + cfg.Label);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("ApplyEtchedMagic failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Epic Loot API.ApplyMagicItemJson with a v3 JSON payload.
        /// </summary>
        private static bool TryApplyViaApiJson(ItemDrop.ItemData item, string effectType, float value, string rarityName)
        {
            // Builds one compact Epic Loot JSON with a single effect and passes it to
            // API.ApplyMagicItemJson. For Riches at 12.5 with rarity "Epic" the payload begins
            // {"Version":3,"Rarity":2,"Effects":[{"Version":1,"EffectValue":12.5,"EffectType":"Riches"}]
            // and sets no sockets, set ID or legendary ID.
            Type api = FindType("EpicLoot.API");
            if (api == null)
            {
                return false;
            }
            MethodInfo applyJson = api.GetMethod("ApplyMagicItemJson", BindingFlags.Public | BindingFlags.Static);
            if (applyJson == null)
            {
                return false;
            }

            int rarityInt = RarityToInt(rarityName);
            // The value is formatted with the invariant culture so the JSON always gets a dot
            // decimal separator: 12.5, not 12,5 under a comma locale.
            string json = "{\"Version\":3,\"Rarity\":" + rarityInt +
                ",\"Effects\":[{\"Version\":1,\"EffectValue\":" +
                value.ToString(CultureInfo.InvariantCulture) +
                ",\"EffectType\":\"" + effectType + "\"}]" +
                ",\"TypeNameOverride\":null,\"LegendaryID\":null,\"SetID\":null,\"IsUnidentified\":false,\"SocketCount\":0,\"Sockets\":[]}";

            object ok;
            try
            {
                ok = applyJson.Invoke(null, new object[] { item, json });
            }
            catch (Exception ex)
            {
                Logger.LogWarning("ApplyMagicItemJson failed for " + effectType + ": " + ex.Message);
                return false;
            }
            // Only an explicit false counts as failure. A null or non-bool return, such as from a
            // void method, is treated as success.
            bool success = !(ok is bool) || (bool)ok;
            if (!success)
            {
                Logger.LogWarning("ApplyMagicItemJson returned false for " + effectType);
            }
            return success;
        }

        /// <summary>
        /// Maps rarity names to integers case-insensitively after trimming. " Legendary" gives 3
        /// and "rare" gives 1, while null, empty, "Magic" or any unknown name gives 0.
        /// </summary>
        private static int RarityToInt(string rarity)
        {
            if (string.IsNullOrEmpty(rarity))
            {
                return 0;
            }
            string r = rarity.Trim().ToLowerInvariant();
            if (r == "rare") return 1;
            if (r == "epic") return 2;
            if (r == "legendary") return 3;
            if (r == "mythic") return 4;
            return 0;
        }

        /// <summary>
        /// Fills ApplyMagicToItemData's arguments by inspecting each parameter's type and name, so
        /// signatures that differ in order or naming can still be called. Returns false only when
        /// the type or method is missing. An exception from the call propagates to
        /// ApplyEtchedMagic.
        /// </summary>
        private static bool TryApplyMagicToItemData(ItemDrop.ItemData item, string effectType, float value, string rarityName)
        {
            Type ext = FindType("EpicLoot.ItemDataExtensions");
            if (ext == null)
            {
                return false;
            }
            MethodInfo mi = ext.GetMethod("ApplyMagicToItemData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (mi == null)
            {
                return false;
            }
            ParameterInfo[] parms = mi.GetParameters();
            object[] args = new object[parms.Length];
            for (int i = 0; i < parms.Length; i++)
            {
                Type pt = parms[i].ParameterType;
                string pn = parms[i].Name != null ? parms[i].Name.ToLowerInvariant() : "";
                // Any parameter whose type name contains "ItemData", such as ItemDrop.ItemData,
                // receives the item itself.
                if (pt.Name.IndexOf("ItemData") >= 0)
                {
                    args[i] = item;
                    continue;
                }
                if (pt == typeof(string))
                {
                    // The name checks run in this order, so a string parameter named like
                    // "rarityType" matches "type" first and receives the effect name. A string
                    // parameter matching neither falls through and ends up null.
                    if (pn.IndexOf("effect") >= 0 || pn.IndexOf("type") >= 0)
                    {
                        args[i] = effectType;
                        continue;
                    }
                    if (pn.IndexOf("rarity") >= 0)
                    {
                        args[i] = rarityName;
                        continue;
                    }
                }
                // Every numeric parameter receives the configured value, rounded for int, so 7.6
                // becomes 8.
                if (pt == typeof(float) || pt == typeof(double) || pt == typeof(int))
                {
                    if (pt == typeof(int))
                    {
                        args[i] = Mathf.RoundToInt(value);
                    }
                    else if (pt == typeof(double))
                    {
                        args[i] = (double)value;
                    }
                    else
                    {
                        args[i] = value;
                    }
                    continue;
                }
                // Enum parameters are parsed case-insensitively from the rarity name when the
                // enum's type name contains "Rarity", and from the effect name otherwise. An
                // unparsable name gives null.
                if (pt.IsEnum)
                {
                    if (pt.Name.IndexOf("Rarity") >= 0)
                    {
                        args[i] = ParseEnum(pt, rarityName);
                    }
                    else
                    {
                        args[i] = ParseEnum(pt, effectType);
                    }
                    continue;
                }
                // Any other parameter gets its type's default: zero-initialised for value types,
                // null for reference types.
                args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            mi.Invoke(null, args);
            Logger.LogInfo("ApplyMagicToItemData OK: " + effectType);
            return true;
        }

        /// <summary>
        /// Builds or updates an Epic Loot MagicItem object and writes it back with SaveMagicItem.
        /// The item's existing MagicItem is reused when GetMagicItem returns one; otherwise a fresh
        /// instance is created. Rarity and the effect are set on it before saving. Returns false
        /// only when the needed types or SaveMagicItem are missing, and an exception from the save
        /// propagates.
        /// </summary>
        private static bool TrySaveMagicItem(ItemDrop.ItemData item, string effectType, float value, string rarityName)
        {
            Type ext = FindType("EpicLoot.ItemDataExtensions");
            Type magicItemType = FindType("EpicLoot.MagicItem");
            Type effectClrType = FindType("EpicLoot.MagicItemEffect");
            if (ext == null || magicItemType == null)
            {
                return false;
            }
            MethodInfo getMi = ext.GetMethod("GetMagicItem", BindingFlags.Public | BindingFlags.Static);
            MethodInfo saveMi = ext.GetMethod("SaveMagicItem", BindingFlags.Public | BindingFlags.Static);
            MethodInfo setVal = ext.GetMethod("SetNumericEffectValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            object magicItem = null;
            if (getMi != null)
            {
                try
                {
                    magicItem = getMi.Invoke(null, new object[] { item });
                }
                catch
                {
                }
            }
            // Covers a missing GetMagicItem as well as a call that threw or returned null, e.g.
            // for an item with no magic yet.
            if (magicItem == null)
            {
                magicItem = Activator.CreateInstance(magicItemType);
            }

            // Rarity is overwritten only when the configured name parses into the property's enum.
            // Otherwise a reused item keeps its rarity and a fresh one keeps the default.
            PropertyInfo prop = magicItemType.GetProperty("Rarity");
            if (prop != null)
            {
                object rarity = ParseEnum(prop.PropertyType, rarityName);
                if (rarity != null)
                {
                    prop.SetValue(magicItem, rarity, null);
                }
            }

            EnsureEffectOnMagicItem(magicItem, effectClrType, effectType, value);

            // Only Riches is treated as numeric here. SetNumericEffectValue is called with the
            // ItemData first; if that throws, it is retried with the MagicItem object, and a
            // second failure is ignored.
            if (setVal != null && IsNumericEffect(effectType))
            {
                try
                {
                    setVal.Invoke(null, new object[] { item, effectType, value });
                }
                catch
                {
                    try
                    {
                        setVal.Invoke(null, new object[] { magicItem, effectType, value });
                    }
                    catch
                    {
                    }
                }
            }

            if (saveMi != null)
            {
                saveMi.Invoke(null, new object[] { item, magicItem });
                Logger.LogInfo("SaveMagicItem OK: " + effectType);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on the Effects collection through reflection. The first entry whose type name
        /// equals effectType exactly has its value replaced; if none matches, a new effect is
        /// created and appended with Add. Writing the same effect again therefore updates it
        /// instead of adding a second entry.
        /// </summary>
        private static void EnsureEffectOnMagicItem(object magicItem, Type effectClrType, string effectType, float value)
        {
            if (magicItem == null)
            {
                return;
            }
            PropertyInfo propEffects = magicItem.GetType().GetProperty("Effects");
            if (propEffects == null)
            {
                return;
            }
            object list = propEffects.GetValue(magicItem, null);
            if (list == null)
            {
                return;
            }

            // Without a readable Count the loop below is skipped, and a new effect is always
            // appended.
            PropertyInfo countProp = list.GetType().GetProperty("Count");
            int count = 0;
            if (countProp != null)
            {
                count = (int)countProp.GetValue(list, null);
            }

            // get_Item is the accessor method behind the int indexer, so this finds list[i] on
            // List<T> and similar collections.
            MethodInfo listItem = list.GetType().GetMethod("get_Item", new Type[] { typeof(int) });
            if (listItem != null)
            {
                for (int i = 0; i < count; i++)
                {
                    object eff = listItem.Invoke(list, new object[] { i });
                    if (eff == null)
                    {
                        continue;
                    }
                    string currentType = GetEffectTypeName(eff);
                    // GetEffectTypeName returns an enum's member name or the string itself, so
                    // this comparison works whether EffectType is stored as a string or an enum.
                    if (currentType == effectType)
                    {
                        SetEffectValue(eff, value);
                        return;
                    }
                }
            }

            object newEffect = CreateMagicItemEffect(effectClrType, effectType, value);
            if (newEffect == null)
            {
                return;
            }
            MethodInfo add = list.GetType().GetMethod("Add");
            if (add != null)
            {
                add.Invoke(list, new object[] { newEffect });
            }
        }

        /// <summary>
        /// Creates an effect through the parameterless constructor and returns null if the type
        /// cannot be found or constructed. The type is looked up again here because
        /// TrySaveMagicItem passes it on even when its own lookup gave null.
        /// </summary>
        private static object CreateMagicItemEffect(Type effectClrType, string effectType, float value)
        {
            if (effectClrType == null)
            {
                effectClrType = FindType("EpicLoot.MagicItemEffect");
            }
            if (effectClrType == null)
            {
                return null;
            }
            object eff = null;
            try
            {
                eff = Activator.CreateInstance(effectClrType);
            }
            catch
            {
                return null;
            }

            // EffectType is written as a property when it is a string, or an enum whose member
            // parses from effectType. It is also written to a public string field if one exists.
            // An unparsable enum name leaves the default.
            PropertyInfo typeProp = effectClrType.GetProperty("EffectType");
            if (typeProp != null)
            {
                if (typeProp.PropertyType == typeof(string))
                {
                    typeProp.SetValue(eff, effectType, null);
                }
                else if (typeProp.PropertyType.IsEnum)
                {
                    object ev = ParseEnum(typeProp.PropertyType, effectType);
                    if (ev != null)
                    {
                        typeProp.SetValue(eff, ev, null);
                    }
                }
            }
            FieldInfo typeField = effectClrType.GetField("EffectType");
            if (typeField != null && typeField.FieldType == typeof(string))
            {
                typeField.SetValue(eff, effectType);
            }

            SetEffectValue(eff, value);
            return eff;
        }

        /// <summary>
        /// Writes the value to an EffectValue property (float, double, or int after rounding) and
        /// also to an EffectValue field (float or double only). If both exist, both are set; other
        /// types are left unchanged.
        /// </summary>
        private static void SetEffectValue(object effect, float value)
        {
            if (effect == null)
            {
                return;
            }
            PropertyInfo valProp = effect.GetType().GetProperty("EffectValue");
            if (valProp != null && valProp.CanWrite)
            {
                if (valProp.PropertyType == typeof(float))
                {
                    valProp.SetValue(effect, value, null);
                }
                else if (valProp.PropertyType == typeof(double))
                {
                    valProp.SetValue(effect, (double)value, null);
                }
                else if (valProp.PropertyType == typeof(int))
                {
                    valProp.SetValue(effect, Mathf.RoundToInt(value), null);
                }
            }
            FieldInfo valField = effect.GetType().GetField("EffectValue");
            if (valField != null)
            {
                if (valField.FieldType == typeof(float))
                {
                    valField.SetValue(effect, value);
                }
                else if (valField.FieldType == typeof(double))
                {
                    valField.SetValue(effect, (double)value);
                }
            }
        }

        /// <summary>
        /// Reads EffectType from a property first, then from a field, and returns its ToString,
        /// which for an enum is the member name. Returns null when neither exists or the value is
        /// null.
        /// </summary>
        private static string GetEffectTypeName(object effect)
        {
            if (effect == null)
            {
                return null;
            }
            PropertyInfo p = effect.GetType().GetProperty("EffectType");
            if (p != null)
            {
                object v = p.GetValue(effect, null);
                if (v != null)
                {
                    return v.ToString();
                }
            }
            FieldInfo f = effect.GetType().GetField("EffectType");
            if (f != null)
            {
                object v2 = f.GetValue(effect);
                if (v2 != null)
                {
                    return v2.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Maps configured names to Epic Loot effect identifiers. Empty or null becomes "Riches",
        /// "Air Jump" or "AirJump" in any case becomes "DoubleJump", and "Feather Fall" becomes
        /// "FeatherFall". Anything else is only trimmed and keeps its case.
        /// </summary>
        private static string ResolveEffectType(string configured)
        {
            if (string.IsNullOrEmpty(configured))
            {
                return "Riches";
            }
            string t = configured.Trim();
            if (t.Equals("Air Jump", StringComparison.OrdinalIgnoreCase) || t.Equals("AirJump", StringComparison.OrdinalIgnoreCase))
            {
                return "DoubleJump";
            }
            if (t.Equals("Feather Fall", StringComparison.OrdinalIgnoreCase))
            {
                return "FeatherFall";
            }
            return t;
        }

        /// <summary>
        /// Reverses the two special mappings for display text, so "airjump" in config shows as "Air
        /// Jump". Other names show as resolved, and empty or null shows as "Riches".
        /// </summary>
        private static string DisplayEffectName(string effectType)
        {
            string rawType = ResolveEffectType(effectType);
            if (rawType == "DoubleJump")
            {
                return "Air Jump";
            }
            if (rawType == "FeatherFall")
            {
                return "Feather Fall";
            }
            return rawType;
        }

        /// <summary>
        /// True only for Riches after resolution, so an empty configured name also counts as
        /// numeric.
        /// </summary>
        private static bool IsNumericEffect(string effectType)
        {
            string t = ResolveEffectType(effectType);
            return t == "Riches";
        }

        /// <summary>
        /// Tries an assembly-qualified lookup in the assembly named EpicLoot first, then scans
        /// loaded assemblies whose simple name is exactly "EpicLoot". An assembly that throws
        /// during the check is skipped. Returns null when the type is not found in either way.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Type t = Type.GetType(fullName + ", EpicLoot");
            if (t != null)
            {
                return t;
            }
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                try
                {
                    if (asms[i].GetName().Name != "EpicLoot")
                    {
                        continue;
                    }
                    t = asms[i].GetType(fullName);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Parses case-insensitively and returns null instead of throwing for a non-enum type, an
        /// empty name or an unknown member. The property setters in this class skip a null result.
        /// </summary>
        private static object ParseEnum(Type enumType, string name)
        {
            if (enumType == null || !enumType.IsEnum || string.IsNullOrEmpty(name))
            {
                return null;
            }
            try
            {
                return Enum.Parse(enumType, name, true);
            }
            catch
            {
                return null;
            }
        }
    }
}
