/*
 * Stand-in for the loot add-on's public API (assembly and namespace EpicLoot), written from what
 * src/ calls through reflection. It keeps one magic JSON per item object, answers questions about
 * that magic, and answers legendary info from legendaries.json, the data file shipped beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EpicLoot
{
    public static class API
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, string> MagicJson =
            new ConditionalWeakTable<ItemDrop.ItemData, string>();

        private static readonly Dictionary<string, string> LegendaryInfo = LoadLegendaryInfo();

        /// <summary>
        /// Stores the item's magic when the JSON parses as an object, and clears it for an empty
        /// string; anything else is refused and nothing is stored.
        /// </summary>
        public static bool ApplyMagicItemJson(ItemDrop.ItemData item, string json)
        {
            if (json == "")
            {
                MagicJson.Remove(item);
                return true;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
                }
            }
            catch (JsonException)
            {
                return false;
            }
            MagicJson.AddOrUpdate(item, json);
            return true;
        }

        public static string GetMagicItemJson(ItemDrop.ItemData item)
        {
            return MagicJson.TryGetValue(item, out string json) ? json : null;
        }

        public static bool IsMagicItem(ItemDrop.ItemData item)
        {
            return GetMagicItemJson(item) != null;
        }

        /// <summary>True when one of the item's stored Effects has the given EffectType.</summary>
        public static bool ItemHasMagicEffect(ItemDrop.ItemData item, string effectType, bool ignoreCase)
        {
            string json = GetMagicItemJson(item);
            if (json == null) return false;
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty("Effects", out JsonElement effects) || effects.ValueKind != JsonValueKind.Array) return false;
                foreach (JsonElement effect in effects.EnumerateArray())
                {
                    if (effect.ValueKind == JsonValueKind.Object && effect.TryGetProperty("EffectType", out JsonElement type) &&
                        string.Equals(type.ToString(), effectType, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The legendary's info (ID, Name, IsSetItem) as JSON, or null for an unknown id.</summary>
        public static string GetLegendaryInfoJson(string legendaryId)
        {
            return LegendaryInfo.TryGetValue(legendaryId, out string info) ? info : null;
        }

        private static Dictionary<string, string> LoadLegendaryInfo()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            string path = Path.Combine(Path.GetDirectoryName(typeof(API).Assembly.Location), "legendaries.json");
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (JsonElement legendary in doc.RootElement.EnumerateArray())
                {
                    info[legendary.GetProperty("ID").GetString()] = JsonSerializer.Serialize(legendary);
                }
            }
            return info;
        }
    }
}
