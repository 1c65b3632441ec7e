/*
 * Registers configured legendary runes as game items cloned from a base prefab, remembers which
 * prefab name belongs to which rune definition, and turns a target item into a legendary piece by
 * calling the loot add-on through reflection. RegisterAll must run before any lookup, because
 * GetRuneByPrefab and everything built on it read the map that registration fills. TryApplyRune
 * first runs CanApplyTo, then tries a JSON round trip: it reads the item's magic JSON, injects
 * legendary fields with hand-written string edits and writes the result back. If that API is
 * absent or throws, it falls back to editing the add-on's magic item object directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Meltemex.EtchedRunes
{
    public static class LegendaryRuneManager
    {
        /// <summary>
        /// Keyed by registered prefab name and filled only by RegisterSingleRune, so it stays empty
        /// until RegisterAll has run; a repeated prefab name overwrites the earlier definition.
        /// </summary>
        private static readonly Dictionary<string, LegendaryRuneDef> PrefabToRune =
            new Dictionary<string, LegendaryRuneDef>();

        private static ManualLogSource Logger => EtchedRunesPlugin.Log;

        // -----------------------------------------------------------------
        // Registration
        // -----------------------------------------------------------------

        public static void RegisterAll()
        {
            // The master switch stops all registration; individually disabled runes are skipped
            // inside the loop.
            if (!ModConfig.Enabled.Value) return;

            foreach (LegendaryRuneDef def in ModConfig.LegendaryRunes)
            {
                if (!ModConfig.IsLegendaryEnabled(def)) continue;
                // Each rune registers inside its own try, so one bad definition is logged and the
                // rest still register.
                try
                {
                    RegisterSingleRune(def);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to register rune {def.Key}: {ex}");
                }
            }
        }

        private static void RegisterSingleRune(LegendaryRuneDef def)
        {
            // An empty configured base falls back to the legendary etched runestone prefab name.
            string basePrefab = def.BasePrefab.Value;
            if (string.IsNullOrEmpty(basePrefab))
                basePrefab = "EtchedRunestoneLegendary";

            GameObject baseObj = PrefabManager.Instance.GetPrefab(basePrefab);
            if (baseObj == null)
            {
                // fallback to another Etched tier
                string[] fallbacks =
                {
                    "EtchedRunestoneLegendary", "EtchedRunestoneEpic",
                    "EtchedRunestoneRare", "EtchedRunestoneMagic", "SwordBronze"
                };
                // Fallbacks are tried in order and the first prefab found wins; e.g. if only the
                // Rare tier exists, basePrefab becomes EtchedRunestoneRare and a warning is
                // logged.
                foreach (string fb in fallbacks)
                {
                    baseObj = PrefabManager.Instance.GetPrefab(fb);
                    if (baseObj != null)
                    {
                        basePrefab = fb;
                        Logger.LogWarning($"Base prefab missing, using fallback: {basePrefab} for {def.Key}");
                        break;
                    }
                }
            }

            // When every fallback also fails, the rune is neither added to the item manager nor
            // mapped, so it is never recognised on use.
            if (baseObj == null)
            {
                Logger.LogError($"No base prefab found for legendary rune {def.Key} – skipped.");
                return;
            }

            // Only name and description are set here; every other item property comes from the
            // base prefab the custom item is built from.
            ItemConfig cfg = new ItemConfig
            {
                Name = def.DisplayName.Value,
                Description = $"Apply this rune to a matching item to turn it into the Legendary Set piece.\nLegendary ID: {def.LegendaryID.Value}"
            };

            CustomItem item = new CustomItem(def.PrefabName, basePrefab, cfg);
            ItemManager.Instance.AddItem(item);

            // The map is written after AddItem, so if AddItem throws, the rune stays unmapped and
            // RegisterAll logs the error.
            PrefabToRune[def.PrefabName] = def;
            Logger.LogInfo($"Registered etched rune: {def.DisplayName.Value} ({def.PrefabName}) -> {def.LegendaryID.Value}");
        }

        // -----------------------------------------------------------------
        // Rune lookup
        // -----------------------------------------------------------------

        public static LegendaryRuneDef GetRuneByPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            LegendaryRuneDef def;
            return PrefabToRune.TryGetValue(prefabName, out def) ? def : null;
        }

        public static LegendaryRuneDef GetRuneByItemData(ItemDrop.ItemData item)
        {
            // Runes are identified by their drop prefab's name, so item data without a drop prefab
            // never counts as a rune.
            if (item == null || item.m_dropPrefab == null) return null;
            return GetRuneByPrefab(item.m_dropPrefab.name);
        }

        public static bool IsEtchedRune(ItemDrop.ItemData item)
        {
            return GetRuneByItemData(item) != null;
        }

        // -----------------------------------------------------------------
        // Validation
        // -----------------------------------------------------------------

        public static bool CanApplyTo(LegendaryRuneDef rune, ItemDrop.ItemData target)
        {
            // Each filter below only restricts when its config string is non-empty; an empty list
            // lets any item type or skill pass.
            if (rune == null || target == null || target.m_shared == null) return false;

            ItemDrop.ItemData.SharedData shared = target.m_shared;

            string typesStr = rune.AllowedItemTypes.Value ?? "";
            if (!string.IsNullOrEmpty(typesStr))
            {
                // Entries are comma-separated, trimmed and parsed case-insensitively, and entries
                // that are not enum names are ignored, so a list holding only unknown names
                // rejects every item. E.g. "Bow, onehandedweapon" accepts a target whose type is
                // Bow or OneHandedWeapon.
                string[] parts = typesStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool typeOk = false;
                for (int i = 0; i < parts.Length; i++)
                {
                    string t = parts[i].Trim();
                    ItemDrop.ItemData.ItemType it;
                    if (Enum.TryParse(t, true, out it) && shared.m_itemType == it)
                    {
                        typeOk = true;
                        break;
                    }
                }
                if (!typeOk) return false;
            }

            string skillsStr = rune.AllowedSkillTypes.Value ?? "";
            if (!string.IsNullOrEmpty(skillsStr))
            {
                // Same matching as for item types, checked against the target's skill type.
                string[] parts = skillsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool skillOk = false;
                for (int i = 0; i < parts.Length; i++)
                {
                    string s = parts[i].Trim();
                    Skills.SkillType st;
                    if (Enum.TryParse(s, true, out st) && shared.m_skillType == st)
                    {
                        skillOk = true;
                        break;
                    }
                }
                if (!skillOk) return false;
            }

            // With RequireNoParryPower set, a target whose timed-block bonus is above 1.01 is
            // rejected; a bonus of exactly 1 still passes.
            if (rune.RequireNoParryPower.Value && shared.m_timedBlockBonus > 1.01f)
            {
                return false;
            }

            return true;
        }

        // -----------------------------------------------------------------
        // Etching
        // -----------------------------------------------------------------

        public static bool TryApplyRune(LegendaryRuneDef rune, ItemDrop.ItemData target, out string message)
        {
            // Every return path below assigns a message for the caller to show.
            message = "";

            if (!CanApplyTo(rune, target))
            {
                message = "This rune cannot be applied to that item.";
                return false;
            }

            string legendaryId = rune.LegendaryID.Value;
            if (string.IsNullOrEmpty(legendaryId))
            {
                message = "Rune has no LegendaryID configured.";
                return false;
            }

            // Reflection calls into the loot add-on can throw; any exception becomes a failure
            // message instead of escaping into the caller.
            try
            {
                bool ok = ApplyLegendaryViaReflection(target, legendaryId);
                if (ok)
                {
                    message = "Successfully etched: " + rune.DisplayName.Value;
                    Logger.LogInfo($"Applied {legendaryId} to {target.m_shared.m_name}");
                    return true;
                }

                message = "Epic Loot refused to create the legendary item (requirements not met or API not found).";
                Logger.LogWarning($"ApplyLegendary failed for {legendaryId}");
                return false;
            }
            catch (Exception ex)
            {
                message = "Error while applying rune: " + ex.Message;
                Logger.LogError(ex.ToString());
                return false;
            }
        }

        private static bool ApplyLegendaryViaReflection(ItemDrop.ItemData item, string legendaryId)
        {
            Assembly epicAsm = null;
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            // Finds the loot add-on's assembly by simple name among the loaded assemblies; a
            // GetName failure on one assembly is swallowed so the search continues.
            for (int i = 0; i < asms.Length; i++)
            {
                try
                {
                    if (asms[i].GetName().Name == "EpicLoot")
                    {
                        epicAsm = asms[i];
                        break;
                    }
                }
                catch { }
            }

            if (epicAsm == null)
            {
                Logger.LogError("EpicLoot assembly not found.");
                return false;
            }

            // Both paths depend on this lookup; if the type is missing, neither runs and the
            // caller reports failure.
            Type apiType = epicAsm.GetType("EpicLoot.API");
            if (apiType == null)
            {
                Logger.LogError("EpicLoot.API type not found.");
                return false;
            }

            // Preferred path: preserve existing effects on the item
            // and only add Legendary/Set metadata.
            MethodInfo getMagicItemJson = apiType.GetMethod("GetMagicItemJson", BindingFlags.Public | BindingFlags.Static);
            MethodInfo applyMagicItemJson = apiType.GetMethod("ApplyMagicItemJson", BindingFlags.Public | BindingFlags.Static);
            MethodInfo getLegendaryInfoJson = apiType.GetMethod("GetLegendaryInfoJson", BindingFlags.Public | BindingFlags.Static);

            // The JSON path needs both the read and the write method; if either is missing,
            // control goes straight to the object fallback.
            if (getMagicItemJson != null && applyMagicItemJson != null)
            {
                string existingMagicJson = null;
                try
                {
                    // A failed read only logs, leaving existingMagicJson null so the item is
                    // treated as having no magic.
                    existingMagicJson = getMagicItemJson.Invoke(null, new object[] { item }) as string;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("GetMagicItemJson failed: " + ex.Message);
                }

                string typeNameOverride = null;
                string setId = null;
                if (getLegendaryInfoJson != null)
                {
                    try
                    {
                        // Legendary info is optional; it supplies a display-name override and
                        // tells whether the legendary belongs to a set. The value of the first
                        // quoted Name key found anywhere in the info becomes the override.
                        string infoJson = getLegendaryInfoJson.Invoke(null, new object[] { legendaryId }) as string;
                        if (!string.IsNullOrEmpty(infoJson))
                        {
                            Logger.LogInfo("LegendaryInfoJson: " + infoJson);
                            typeNameOverride = ExtractJsonString(infoJson, "Name");
                            if (string.IsNullOrEmpty(typeNameOverride))
                                typeNameOverride = ExtractJsonString(infoJson, "name");
                            // Set membership is detected by case-insensitive text search for
                            // IsSetItem true, with or without one space after the colon; only then
                            // is a SetID derived.
                            bool isSet = IndexOfIgnoreCase(infoJson, "\"IsSetItem\":true") >= 0
                                      || IndexOfIgnoreCase(infoJson, "\"IsSetItem\": true") >= 0;
                            if (isSet)
                                setId = DeriveSetId(legendaryId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("GetLegendaryInfoJson failed: " + ex.Message);
                    }
                }

                string magicJson;
                // Null, empty, the literal null and an empty object all count as no existing magic
                // and get a fresh JSON.
                if (string.IsNullOrEmpty(existingMagicJson) || existingMagicJson == "null" || existingMagicJson == "{}")
                {
                    // No magic on the item yet — create a full legendary JSON.
                    magicJson = BuildMinimalMagicJson(legendaryId, typeNameOverride, setId);
                }
                else
                {
                    // Inject Legendary id/name/set into the EXISTING
                    // effect JSON so stat bonuses are preserved.
                    magicJson = InjectLegendaryIntoJson(existingMagicJson, legendaryId, typeNameOverride, setId);
                }

                Logger.LogInfo("Applying magic JSON (preserve effects): " + magicJson);
                try
                {
                    // A non-bool return, such as null from a void method, counts as success; only
                    // an explicit false fails.
                    object result = applyMagicItemJson.Invoke(null, new object[] { item, magicJson });
                    return result is bool ? (bool)result : true;
                }
                catch (Exception ex)
                {
                    Logger.LogError("ApplyMagicItemJson failed: " + ex);
                    // After an exception this method does not return false; it falls through to
                    // the object-based fallback below.
                    if (ex.InnerException != null)
                        Logger.LogError("Inner: " + ex.InnerException);
                }
            }

            // Fallback (keeps existing effects on the item, only adds
            // Legendary metadata).
            return ApplyLegendaryOnMagicItemObject(epicAsm, item, legendaryId);
        }

        /// <summary>
        /// Loads the item's magic object through the add-on's extension methods, or creates one at
        /// Legendary rarity when the item has none. It then writes the legendary ids onto whichever
        /// string members exist under several spellings and saves the object back.
        /// </summary>
        private static bool ApplyLegendaryOnMagicItemObject(Assembly epicAsm, ItemDrop.ItemData item, string legendaryId)
        {
            Type extType = epicAsm.GetType("EpicLoot.ItemDataExtensions");
            if (extType == null)
            {
                Logger.LogError("ItemDataExtensions not found.");
                return false;
            }

            MethodInfo getMagicItem = extType.GetMethod("GetMagicItem", BindingFlags.Public | BindingFlags.Static);
            MethodInfo saveMagicItem = extType.GetMethod("SaveMagicItem", BindingFlags.Public | BindingFlags.Static);

            if (getMagicItem == null || saveMagicItem == null)
            {
                Logger.LogError("GetMagicItem/SaveMagicItem not found.");
                return false;
            }

            // Keep existing magic if present – just add legendary metadata
            object magicObj = null;
            try
            {
                // A throw here is treated the same as the item having no magic data.
                magicObj = getMagicItem.Invoke(null, new object[] { item });
            }
            catch { }

            Type magicType = epicAsm.GetType("EpicLoot.MagicItem");
            // Two namespaces are tried; the type is only needed when a new object must be created.
            if (magicType == null) magicType = epicAsm.GetType("EpicLoot.Magic.MagicItem");

            if (magicObj == null)
            {
                if (magicType == null)
                {
                    Logger.LogError("MagicItem type not found and item has no magic data.");
                    return false;
                }
                magicObj = Activator.CreateInstance(magicType);
                PropertyInfo rarityProp = magicType.GetProperty("Rarity");
                if (rarityProp != null)
                {
                    Type rarityEnumType = rarityProp.PropertyType;
                    try
                    {
                        // Rarity is parsed by name, so the enum's numeric value does not matter;
                        // if parsing or setting fails, the new object keeps its default rarity.
                        object legendaryRarity = Enum.Parse(rarityEnumType, "Legendary", true);
                        rarityProp.SetValue(magicObj, legendaryRarity, null);
                    }
                    catch { }
                }
            }

            // Log MagicItem properties for diagnostics
            // Logs every public property with its type, so the log shows which member names exist
            // for the setters below.
            PropertyInfo[] props = magicObj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < props.Length; i++)
            {
                Logger.LogInfo("MagicItem prop: " + props[i].Name + " : " + props[i].PropertyType.Name);
            }

            // Each candidate name is written only if it exists as a writable string property or a
            // string field; absent names are skipped. E.g. HeimdallSight gives TypeNameOverride
            // "$mod_epicloot_l_heimdallsight".
            SetStringProp(magicObj, "TypeNameOverride", "$mod_epicloot_l_" + legendaryId.ToLowerInvariant());
            SetStringProp(magicObj, "LegendaryID", legendaryId);
            SetStringProp(magicObj, "LegendaryId", legendaryId);
            SetStringProp(magicObj, "LegendarySetItemID", legendaryId);
            SetStringProp(magicObj, "LegendarySetItemId", legendaryId);

            try
            {
                // Success here only means that SaveMagicItem did not throw; its return value is
                // not inspected.
                saveMagicItem.Invoke(null, new object[] { item, magicObj });
                Logger.LogInfo("SaveMagicItem OK for " + legendaryId);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("SaveMagicItem failed: " + ex);
                return false;
            }
        }

        private static void SetStringProp(object obj, string name, string value)
        {
            if (obj == null || value == null) return;
            // Property and field are checked separately, so a name present as both is set twice;
            // read-only properties and non-string members are left alone.
            PropertyInfo p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite && p.PropertyType == typeof(string))
            {
                p.SetValue(obj, value, null);
                Logger.LogInfo("Set " + name + " = " + value);
            }

            FieldInfo f = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(string))
            {
                f.SetValue(obj, value);
                Logger.LogInfo("Set field " + name + " = " + value);
            }
        }

        private static string ExtractJsonString(string json, string key)
        {
            // Scans text instead of parsing: it finds the first case-insensitive occurrence of the
            // quoted key anywhere in the JSON, then returns the characters between the next two
            // quotes after the colon. E.g. {"Name":"Heimdall's Sight"} yields Heimdall's Sight.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            string token = "\"" + key + "\"";
            int idx = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            int colon = json.IndexOf(':', idx + token.Length);
            if (colon < 0) return null;
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        private static string BuildMinimalMagicJson(string legendaryId, string typeNameOverride, string setId)
        {
            // Builds a complete magic JSON with an empty effect list for items that have none,
            // defaulting the name override the same way the other paths do. E.g. HeimdallSight
            // with set Heimdall gives TypeNameOverride "$mod_epicloot_l_heimdallsight",
            // LegendaryID "HeimdallSight" and SetID "Heimdall".
            if (string.IsNullOrEmpty(typeNameOverride))
                typeNameOverride = "$mod_epicloot_l_" + legendaryId.ToLowerInvariant();

            string setPart = "";
            if (!string.IsNullOrEmpty(setId))
                setPart = ",\"SetID\":\"" + setId + "\"";

            return "{\"Version\":3,\"Rarity\":3,\"Effects\":[],\"TypeNameOverride\":\"" + typeNameOverride +
                   "\",\"LegendaryID\":\"" + legendaryId + "\"" + setPart + ",\"IsUnidentified\":false}";
        }

        /// <summary>
        /// Adds/updates Legendary ID, Name override, and optional SetID in an
        /// existing magic-item JSON while leaving the rest of the effects intact.
        /// </summary>
        private static string InjectLegendaryIntoJson(string json, string legendaryId, string typeNameOverride, string setId)
        {
            if (string.IsNullOrEmpty(typeNameOverride))
                typeNameOverride = "$mod_epicloot_l_" + legendaryId.ToLowerInvariant();

            // Only these keys are touched, so effects and every other property of the existing
            // JSON survive; SetID is written only for set legendaries.
            json = SetOrReplaceJsonString(json, "TypeNameOverride", typeNameOverride);
            json = SetOrReplaceJsonString(json, "LegendaryID", legendaryId);
            if (!string.IsNullOrEmpty(setId))
                json = SetOrReplaceJsonString(json, "SetID", setId);

            return json;
        }

        /// <summary>
        /// Minimal JSON string replacer for a top-level property (case-insensitive key).
        /// Does not rely on a JSON library.
        /// </summary>
        private static string SetOrReplaceJsonString(string json, string key, string value)
        {
            if (string.IsNullOrEmpty(json)) json = "{}";

            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again.
            string esc = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string newPair = "\"" + key + "\":\"" + esc + "\"";

            string token = "\"" + key + "\"";
            // The first case-insensitive match of the quoted key is replaced wherever it sits, and
            // the key is rewritten with the caller's casing.
            int idx = IndexOfIgnoreCase(json, token);
            if (idx >= 0)
            {
                int colon = json.IndexOf(':', idx + token.Length);
                if (colon < 0) return json;
                int start = colon + 1;
                while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
                // The old value's end is found three ways: a quoted string runs to the first quote
                // not preceded by a backslash, a literal null is four characters, and anything
                // else runs to the next comma or closing brace. E.g. in
                // {"LegendaryID":"Old","X":1} the pair "LegendaryID":"Old" is swapped and ,"X":1}
                // is kept.
                int end = start;
                if (start < json.Length && json[start] == '"')
                {
                    end = start + 1;
                    while (end < json.Length)
                    {
                        if (json[end] == '"' && json[end - 1] != '\\')
                        {
                            end++;
                            break;
                        }
                        end++;
                    }
                }
                else if (start + 4 <= json.Length && json.Substring(start, 4) == "null")
                {
                    end = start + 4;
                }
                else
                {
                    while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
                }
                return json.Substring(0, idx) + newPair + json.Substring(end);
            }

            // Not present: insert before the final closing brace of top-level object.
            string trimmed = json.Trim();
            if (trimmed.EndsWith("}")) trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            if (!trimmed.EndsWith("{") && !trimmed.EndsWith(",")) trimmed += ",";
            return trimmed + newPair + "}";
        }

        private static int IndexOfIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        }

        private static string DeriveSetId(string legendaryId)
        {
            // e.g. HeimdallSight -> Heimdall, RagnarCharge -> Ragnar.
            if (string.IsNullOrEmpty(legendaryId)) return legendaryId;
            string[] known =
            {
                "Heimdall", "Ragnar", "Thor", "DvergerArsenal", "Loki", "Egil", "Elivagar",
                "Fylgja", "Freyja", "Bolthorn", "Heidr", "Mimir", "Einherjar", "Ullr",
                "HelCourt", "Hel", "Huldra", "Surtr", "Hrungnir", "Svalinn", "Jormungandr", "Gullveig",
                "GiantsBlood"
            };
            // Prefixes are tested in list order and the first case-insensitive match wins; an id
            // matching none is returned unchanged.
            for (int i = 0; i < known.Length; i++)
            {
                if (legendaryId.StartsWith(known[i], StringComparison.OrdinalIgnoreCase))
                    return known[i];
            }
            return legendaryId;
        }
    }
}
