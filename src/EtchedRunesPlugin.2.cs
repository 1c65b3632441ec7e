/*
 * Binds every configuration entry when the plugin loads, applies this assembly's Harmony patches,
 * and postpones rune registration until the vanilla prefabs are available. Registration then runs
 * once: the riches rune manager goes first, then the legendary rune manager. ModConfig keeps the
 * global switches as static entries and fills two lists, in call order, with one definition per
 * riches runestone and per legendary set rune. Its two IsXEnabled helpers combine the master
 * switch, the category switch and the per-item switch, plus a per-set switch for legendary runes,
 * reading the current config values each time they are called.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Meltemex.EtchedRunes
{
    // ─── Plugin entry point ───────────────────────────────────────────────────

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("Meltemex.MoreSetItems", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class EtchedRunesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf only removes patches made under
        /// this id; BepInEx also derives the plugin's config file name from the GUID, so changing
        /// it starts a fresh config file.
        /// </summary>
        public const string PluginGUID    = "Meltemex.EtchedRunes";
        public const string PluginName    = "Meltemex Etched Runes";
        /// <summary>
        /// The load message in Awake writes its own literal "v1.0.6" rather than using this
        /// constant, so both must be changed together to stay in step.
        /// </summary>
        public const string PluginVersion = "1.0.6";

        /// <summary>
        /// Static so the config and manager classes can log without a plugin reference; it stays
        /// null until Awake runs, so any code that logs must run after Awake.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        void Awake()
        {
            // The logger and config are set up before anything else, so that ModConfig.Enabled is
            // already bound when the prefab callback reads it.
            Log = Logger;
            ModConfig.Bind(Config);

            _harmony = new Harmony(PluginGUID);
            // Patches every Harmony-annotated class in this assembly; this happens whatever the
            // Enabled config value is, because only the later registration step checks it.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Cloning runestone prefabs needs the vanilla prefabs to exist, so registration waits
            // for this Jotunn event instead of running in Awake.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

            Log.LogInfo("Meltemex Etched Runes v1.0.6 loaded (waiting for prefabs).");
        }

        void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means that a later raise of the event does not register the
            // items a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;

            // The switch is read only once, here; because the handler has already unsubscribed,
            // changing Enabled later has no effect on registration until the game restarts.
            if (!ModConfig.Enabled.Value)
            {
                Log.LogInfo("Mod disabled in config – skipping registration.");
                return;
            }

            RichesRuneManager.RegisterAll();
            LegendaryRuneManager.RegisterAll();

            Log.LogInfo("Etched Runes registration finished.");
        }

        void OnDestroy()
        {
            // The null-conditional covers the case where Awake never created the Harmony instance.
            _harmony?.UnpatchSelf();
        }
    }

    // ─── Config ──────────────────────────────────────────────────────────────

    public class RichesItemConfig
    {
        /// <summary>
        /// Not bound to config; it is the text placed before " - " in each of this item's config
        /// keys, so it identifies the entry in the file.
        /// </summary>
        public string        Label;
        public ConfigEntry<bool>   Enabled;
        public ConfigEntry<string> Prefab;
        public ConfigEntry<string> Enchantment;
        public ConfigEntry<float>  EnchantmentValue;
        public ConfigEntry<string> Rarity;
        public ConfigEntry<int>    CoinsCost;
        public ConfigEntry<int>    Stack;
        public ConfigEntry<bool>   ApplyOnUse;
        /// <summary>
        /// Every riches entry defined in ModConfig.Bind gets an empty default here, through the
        /// short AddRiches overload.
        /// </summary>
        public ConfigEntry<string> AllowedItemTypes;
    }

    /// <summary>
    /// Holds one legendary set rune: three plain identity fields set in code, and config entries
    /// that players can edit.
    /// </summary>
    public class LegendaryRuneDef
    {
        /// <summary>
        /// Not bound to config, so the prefab name stays stable whatever the player edits; for
        /// example, Key "Ullr_Bow" gives PrefabName "Meltemex_LegRune_Ullr_Bow".
        /// </summary>
        public string Key;
        /// <summary>
        /// Must match one of the set names in IsLegendaryEnabled's switch to be governed by that
        /// set's switch.
        /// </summary>
        public string SetName;
        public string Label;
        public string PrefabName => "Meltemex_LegRune_" + Key;
        public ConfigEntry<bool>   Enabled;
        public ConfigEntry<string> DisplayName;
        public ConfigEntry<string> LegendaryID;
        public ConfigEntry<string> AllowedItemTypes;
        public ConfigEntry<string> AllowedSkillTypes;
        public ConfigEntry<bool>   RequireNoParryPower;
        public ConfigEntry<int>    Price;
        public ConfigEntry<int>    StackSize;
        public ConfigEntry<string> BasePrefab;
    }

    /// <summary>
    /// Bind must be called exactly once: a second call would append a duplicate of every definition
    /// to RichesItems and LegendaryRunes.
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<bool>   Enabled;
        public static ConfigEntry<string> LogLevel;
        public static ConfigEntry<bool>   RichesRunesEnabled;
        public static ConfigEntry<bool>   LegendarySetRunesEnabled;
        public static ConfigEntry<bool>   SetHeimdallEnabled;
        public static ConfigEntry<bool>   SetRagnarEnabled;
        public static ConfigEntry<bool>   SetGullveigEnabled;
        public static ConfigEntry<bool>   SetHelEnabled;
        public static ConfigEntry<bool>   SetUllrEnabled;
        public static ConfigEntry<bool>   SetEirEnabled;
        public static ConfigEntry<bool>   SetMimirEnabled;
        /// <summary>
        /// Filled in the order of the AddRiches calls in Bind.
        /// </summary>
        public static readonly List<RichesItemConfig> RichesItems      = new List<RichesItemConfig>();
        /// <summary>
        /// Filled in the order of the AddLegendary calls in Bind.
        /// </summary>
        public static readonly List<LegendaryRuneDef> LegendaryRunes = new List<LegendaryRuneDef>();

        public static void Bind(ConfigFile config)
        {
            // BepInEx keys each entry by section and key, so renaming any of these strings makes
            // an existing user setting be ignored and the default used instead.
            Enabled              = config.Bind("General", "Enabled",             true,           "Enable or disable the entire mod");
            LogLevel             = config.Bind("General", "LogLevel",            "Info",         "Debug, Info, Warning, Error");
            RichesRunesEnabled    = config.Bind("General", "Riches Runes",        true,           "Enable all Riches etched runestones in Haldor's shop");
            LegendarySetRunesEnabled = config.Bind("General", "Legendary Set Runes", true,           "Enable all Legendary Set etched runes in Haldor's shop");
            SetHeimdallEnabled   = config.Bind("General", "Set Heimdall",       true,           "Enable Heimdall set runes");
            SetRagnarEnabled     = config.Bind("General", "Set Ragnar",         true,           "Enable Ragnar set runes");
            SetGullveigEnabled   = config.Bind("General", "Set Gullveig",       true,           "Enable Gullveig set runes (More Set Items)");
            SetHelEnabled        = config.Bind("General", "Set Hel",            true,           "Enable Hel set runes (More Set Items)");
            SetUllrEnabled       = config.Bind("General", "Set Ullr",           true,           "Enable Ullr set runes (More Set Items)");
            SetEirEnabled        = config.Bind("General", "Set Eir",            true,           "Enable Eir 2-piece runes (More Set Items)");
            SetMimirEnabled      = config.Bind("General", "Set Mimir",          true,           "Enable Mimir 2-piece runes (More Set Items)");

            // Riches items
            AddRiches(config, "01 Magic Runestone 10",        "EtchedRunestoneMagic",     "Riches",     10f,  "Magic",    350,   1);
            // Each label becomes the key prefix, for example "02 Magic Runestone 15 - Coins Cost";
            // the arguments after the label are prefab, enchantment, value, rarity, cost and
            // stack.
            AddRiches(config, "02 Magic Runestone 15",        "EtchedRunestoneMagic",     "Riches",     15f,  "Magic",    500,   1);
            AddRiches(config, "03 Rare Runestone 20",         "EtchedRunestoneRare",      "Riches",     20f,  "Rare",     800,   1);
            AddRiches(config, "04 Rare Runestone 25",         "EtchedRunestoneRare",      "Riches",     25f,  "Rare",     1100,  1);
            AddRiches(config, "05 Epic Runestone 30",         "EtchedRunestoneEpic",      "Riches",     30f,  "Epic",     1800,  1);
            AddRiches(config, "06 Epic Runestone 35",         "EtchedRunestoneEpic",      "Riches",     35f,  "Epic",     2400,  1);
            AddRiches(config, "07 Legendary Runestone 40",    "EtchedRunestoneLegendary", "Riches",     40f,  "Legendary",4000,  1);
            AddRiches(config, "08 Mythic Runestone 50",       "EtchedRunestoneMythic",    "Riches",     50f,  "Mythic",   7500,  1);
            // This entry and the next reuse the Epic prefab and change only the enchantment name,
            // value, cost and label compared with the numbered tiers.
            AddRiches(config, "09 Feather Fall Runestone",    "EtchedRunestoneEpic",      "FeatherFall",1f,   "Epic",     3500,  1);
            AddRiches(config, "10 Air Jump Runestone",        "EtchedRunestoneEpic",      "DoubleJump", 1f,   "Epic",     3500,  1);

            // Set items
            AddLegendary(config, "01 Heimdall - Son of Nine Mothers", "Heimdall_SonOfNineMothers", "Heimdall", "Etched Rune: Son of Nine Mothers", "HeimdallHelmet", "Helmet", "", false, 5000);
            // Arguments after the label are key, set name, display name, legendary ID, allowed
            // item types, allowed skill types, the no-parry flag and price; an empty skill list is
            // passed for armour pieces.
            AddLegendary(config, "02 Heimdall - Heart of the Bifrost", "Heimdall_HeartOfTheBifrost", "Heimdall", "Etched Rune: Heart of the Bifrost", "HeimdallChest", "Chest", "", false, 5000);
            AddLegendary(config, "03 Heimdall - Stride of the Aesir", "Heimdall_StrideOfTheAesir", "Heimdall", "Etched Rune: Stride of the Aesir", "HeimdallLegs", "Legs", "", false, 5000);
            // This Heimdall shield entry is the only one that passes true for RequireNoParryPower.
            AddLegendary(config, "04 Heimdall - Guardian of the Gods", "Heimdall_GuardianOfTheGods", "Heimdall", "Etched Rune: Guardian of the Gods", "HeimdallTowerShield", "Shield", "", true, 5000);
            AddLegendary(config, "05 Ragnar - Serpentsbane", "Ragnar_Serpentsbane", "Ragnar", "Etched Rune: Serpentsbane", "RagnarBattleAxe", "TwoHandedWeapon", "Axes", false, 5000);
            AddLegendary(config, "06 Ragnar - Ragnars White Shirt", "Ragnar_WhiteShirt", "Ragnar", "Etched Rune: Ragnar's White Shirt", "RagnarChest", "Chest", "", false, 5000);
            AddLegendary(config, "07 Ragnar - Ragnars Ironsides", "Ragnar_Ironsides", "Ragnar", "Etched Rune: Ragnar's Ironsides", "RagnarLegs", "Legs", "", false, 5000);
            AddLegendary(config, "08 Ragnar - Ragnars Boneless Wrap", "Ragnar_BonelessWrap", "Ragnar", "Etched Rune: Ragnar's Boneless Wrap", "RagnarCape", "Shoulder", "", false, 5000);
            // Several item types are given as one comma-separated string, here both two-handed
            // weapon slots.
            AddLegendary(config, "09 Gullveig - Staff of Three Winters", "Gullveig_Staff", "Gullveig", "Etched Rune: Staff of Three Winters", "GullveigStaff", "TwoHandedWeapon,TwoHandedWeaponLeft", "ElementalMagic", false, 5000);
            AddLegendary(config, "10 Gullveig - Circlet of Cinders", "Gullveig_Helmet", "Gullveig", "Etched Rune: Circlet of Cinders", "GullveigHelmet", "Helmet", "", false, 5000);
            AddLegendary(config, "11 Gullveig - Robe of the Wildfire", "Gullveig_Chest", "Gullveig", "Etched Rune: Robe of the Wildfire", "GullveigChest", "Chest", "", false, 5000);
            AddLegendary(config, "12 Gullveig - Sash of the Storm", "Gullveig_Cape", "Gullveig", "Etched Rune: Sash of the Storm", "GullveigCape", "Shoulder", "", false, 5000);
            AddLegendary(config, "13 Hel - Crook of the Dead", "Hel_Staff", "Hel", "Etched Rune: Crook of the Dead", "HelStaff", "TwoHandedWeapon,TwoHandedWeaponLeft", "BloodMagic", false, 5000);
            AddLegendary(config, "14 Hel - Mask of the Barrow", "Hel_Helmet", "Hel", "Etched Rune: Mask of the Barrow", "HelHelmet", "Helmet", "", false, 5000);
            AddLegendary(config, "15 Hel - Shroud of Helheim", "Hel_Chest", "Hel", "Etched Rune: Shroud of Helheim", "HelChest", "Chest", "", false, 5000);
            AddLegendary(config, "16 Hel - Bindings of the Grave", "Hel_Legs", "Hel", "Etched Rune: Bindings of the Grave", "HelLegs", "Legs", "", false, 5000);
            AddLegendary(config, "17 Ullr - Yew of Ullr", "Ullr_Bow", "Ullr", "Etched Rune: Yew of Ullr", "UllrBow", "Bow,Crossbow", "Bows,Crossbows", false, 5000);
            AddLegendary(config, "18 Ullr - Hunters Hood", "Ullr_Helmet", "Ullr", "Etched Rune: Hunter's Hood", "UllrHelmet", "Helmet", "", false, 5000);
            AddLegendary(config, "19 Ullr - Quiet Mail", "Ullr_Chest", "Ullr", "Etched Rune: Quiet Mail", "UllrChest", "Chest", "", false, 5000);
            AddLegendary(config, "20 Ullr - Cloak of the Hunt", "Ullr_Cape", "Ullr", "Etched Rune: Cloak of the Hunt", "UllrCape", "Shoulder", "", false, 5000);
            // The four Eir and Mimir entries default to a price of 2500; all the others default to
            // 5000.
            AddLegendary(config, "21 Eir - Eirs Mercy", "Eir_Mercy", "Eir", "Etched Rune: Eir's Mercy", "EirCharm", "Utility", "", false, 2500);
            AddLegendary(config, "22 Eir - Eirs Reminder", "Eir_Reminder", "Eir", "Etched Rune: Eir's Reminder", "EirTrinket", "Utility", "", false, 2500);
            AddLegendary(config, "23 Mimir - Mimirs Wellspring", "Mimir_Wellspring", "Mimir", "Etched Rune: Mimir's Wellspring", "MimirCharm", "Utility", "", false, 2500);
            AddLegendary(config, "24 Mimir - Mimirs Debt", "Mimir_Debt", "Mimir", "Etched Rune: Mimir's Debt", "MimirTrinket", "Utility", "", false, 2500);
        }

        /// <summary>
        /// Short form used by every riches entry in Bind: it passes ApplyOnUse false and an empty
        /// AllowedItemTypes to the full overload.
        /// </summary>
        private static void AddRiches(ConfigFile config, string label, string prefab, string enchant, float value, string rarity, int cost, int stack)
        {
            AddRiches(config, label, prefab, enchant, value, rarity, cost, stack, false, "");
        }

        private static void AddRiches(ConfigFile config, string label, string prefab, string enchant, float value, string rarity, int cost, int stack, bool applyOnUse, string allowedTypes)
        {
            // All nine entries of one item share this prefix, which keeps their keys unique within
            // the "Riches Runes" section as long as labels differ.
            string prefix = label + " - ";
            var item = new RichesItemConfig
            {
                Label              = label,
                Enabled            = config.Bind("Riches Runes", prefix + "Enabled",            true,         "Enable this runestone in Haldor's shop"),
                Prefab             = config.Bind("Riches Runes", prefix + "Prefab",             prefab,       "Prefab to clone"),
                Enchantment        = config.Bind("Riches Runes", prefix + "Enchantment",        enchant,      "Magic effect type"),
                EnchantmentValue   = config.Bind("Riches Runes", prefix + "Enchantment Value",  value,        "Effect strength"),
                Rarity             = config.Bind("Riches Runes", prefix + "Rarity",             rarity,       "Magic, Rare, Epic, Legendary, Mythic"),
                CoinsCost          = config.Bind("Riches Runes", prefix + "Coins Cost",         cost,         "Coin price"),
                Stack              = config.Bind("Riches Runes", prefix + "Stack",              stack,        "Stack per purchase"),
                ApplyOnUse         = config.Bind("Riches Runes", prefix + "ApplyOnUse",         applyOnUse,   "If true, use on inventory slot 1 instead of being a pre-etched item"),
                AllowedItemTypes   = config.Bind("Riches Runes", prefix + "AllowedItemTypes",   allowedTypes, "Allowed item types when ApplyOnUse is true"),
            };
            // Only the config entry objects are stored; their values are read later through
            // .Value, so edits made at runtime are seen by later readers.
            RichesItems.Add(item);
        }

        /// <summary>
        /// Key and SetName are stored directly, not bound, while StackSize defaults to 1 and
        /// BasePrefab to "EtchedRunestoneLegendary" for every definition.
        /// </summary>
        private static void AddLegendary(ConfigFile config, string label, string key, string setName, string displayName, string legendaryId, string allowedTypes, string allowedSkills, bool requireNoParry, int price)
        {
            // Keys are written to the "Legendary Sets" section, so labels only need to be unique
            // among legendary runes.
            string prefix = label + " - ";
            var def = new LegendaryRuneDef
            {
                Key                = key,
                SetName            = setName,
                Label              = label,
                Enabled            = config.Bind("Legendary Sets", prefix + "Enabled",            true,          "Enable this rune in Haldor's shop"),
                DisplayName        = config.Bind("Legendary Sets", prefix + "DisplayName",        displayName,   "In-game display name"),
                LegendaryID        = config.Bind("Legendary Sets", prefix + "LegendaryID",        legendaryId,   "Epic Loot Legendary ID"),
                AllowedItemTypes   = config.Bind("Legendary Sets", prefix + "AllowedItemTypes",   allowedTypes,  "Allowed item types"),
                AllowedSkillTypes  = config.Bind("Legendary Sets", prefix + "AllowedSkillTypes",  allowedSkills, "Allowed skill types"),
                RequireNoParryPower= config.Bind("Legendary Sets", prefix + "RequireNoParryPower", requireNoParry,"Tower shield only (no parry)"),
                Price              = config.Bind("Legendary Sets", prefix + "Price",              price,         "Coin price at Haldor"),
                StackSize          = config.Bind("Legendary Sets", prefix + "StackSize",          1,             "Stack size"),
                BasePrefab         = config.Bind("Legendary Sets", prefix + "BasePrefab",         "EtchedRunestoneLegendary", "Prefab to clone"),
            };
            LegendaryRunes.Add(def);
        }

        /// <summary>
        /// All three switches must be on; for example, a runestone whose own Enabled is true is
        /// still off when the "Riches Runes" category switch is false.
        /// </summary>
        public static bool IsRichesEnabled(RichesItemConfig c) => Enabled.Value && RichesRunesEnabled.Value && c.Enabled.Value;
        public static bool IsLegendaryEnabled(LegendaryRuneDef def)
        {
            // The master, category and per-rune switches are checked before the set switch, so any
            // one of them being false disables the rune.
            if (!Enabled.Value || !LegendarySetRunesEnabled.Value || !def.Enabled.Value) return false;
            // For example, a def with SetName "Ragnar" and SetRagnarEnabled false returns false
            // even though its own Enabled entry is true.
            switch (def.SetName)
            {
                case "Heimdall": return SetHeimdallEnabled.Value;
                case "Ragnar": return SetRagnarEnabled.Value;
                case "Gullveig": return SetGullveigEnabled.Value;
                case "Hel": return SetHelEnabled.Value;
                case "Ullr": return SetUllrEnabled.Value;
                case "Eir": return SetEirEnabled.Value;
                case "Mimir": return SetMimirEnabled.Value;
            }
            // A SetName outside the seven cases falls through to here, so a new set is enabled
            // unless one of the three earlier switches turns it off.
            return true;
        }
    }
}
