/*
 * Declares every setting the add-on reads and gathers the per-rune settings into two static lists
 * for registration to walk. ModConfig.Bind must run before anything reads Enabled or the lists. It
 * binds three general switches, then appends seven riches entries and ninety-three set-rune
 * entries. Each rune gets its own section, so key names such as Enabled and Price repeat without
 * clashing. The hard-coded arguments are only defaults, and the saved file supplies the live
 * values. Bind is meant to run once, because each call appends to the lists again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Meltemex.EtchedRunes
{
    /// <summary>
    /// Settings for one shop runestone that carries a single fixed effect. Label is plain text
    /// rather than a config entry, so the file cannot change it; it only names the section.
    /// </summary>
    public class RichesItemConfig
    {
        public string Label;
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Name of an existing prefab to clone. Several items can share one: the Epic riches rune
        /// and both utility runes all default to EtchedRunestoneEpic.
        /// </summary>
        public ConfigEntry<string> Prefab;
        public ConfigEntry<string> Enchantment;
        /// <summary>
        /// A float read as-is. For Riches the setting's description calls it percent gold-on-kill,
        /// so the Rare default of 8 means 8%, and the utility runes default to 1.
        /// </summary>
        public ConfigEntry<float> EnchantmentValue;
        /// <summary>
        /// Free text; nothing here checks it against the listed rarity names.
        /// </summary>
        public ConfigEntry<string> Rarity;
        public ConfigEntry<int> Price;
        /// <summary>
        /// Amount handed over per purchase; every riches default passes 1.
        /// </summary>
        public ConfigEntry<int> Stack;
    }

    /// <summary>
    /// One legendary set rune. Key, PrefabName and SetFamily are fixed strings chosen in
    /// BindLegendary and cannot be changed from the file. Every other field is a config entry.
    /// </summary>
    public class LegendaryRuneDef
    {
        public string Key;
        /// <summary>
        /// Always "Meltemex_LegRune_" followed by the Key in every definition, e.g.
        /// Meltemex_LegRune_Thor_Maul.
        /// </summary>
        public string PrefabName;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> DisplayName;
        public ConfigEntry<string> LegendaryID;
        public ConfigEntry<string> BasePrefab;
        /// <summary>
        /// Groups the pieces of one set. For example, Heimdall_TowerShield, Heimdall_Helmet,
        /// Heimdall_Chest and Heimdall_Legs all carry "Heimdall".
        /// </summary>
        public string SetFamily;
        /// <summary>
        /// Comma-separated item type names, which may be empty. Fylgja_Weapon and Freyja_Spear
        /// leave it empty and rely on AllowedSkillTypes alone, while Einherjar_Sword lists both
        /// one- and two-handed types.
        /// </summary>
        public ConfigEntry<string> AllowedItemTypes;
        /// <summary>
        /// Empty for armour pieces. Weapon runes name skills, e.g. "Axes,Swords" for Surtr_Weapon.
        /// </summary>
        public ConfigEntry<string> AllowedSkillTypes;
        /// <summary>
        /// Defaults to true only for Heimdall_TowerShield and Hrungnir_Shield; Svalinn_Shield
        /// defaults to false.
        /// </summary>
        public ConfigEntry<bool> RequireNoParryPower;
        public ConfigEntry<int> Price;
        public ConfigEntry<int> Stack;
    }

    /// <summary>
    /// Static holder for all settings. Fields stay null until Bind runs.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Master switch. The plugin reads it once when prefabs become available, and both
        /// Is*Enabled predicates read it on every call.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> SellRichesAtHaldor;
        public static ConfigEntry<bool> SellSetRunesAtHaldor;
        /// <summary>
        /// The list references are readonly, but their contents are not: entries are appended in
        /// declaration order, and nothing removes them.
        /// </summary>
        public static readonly List<RichesItemConfig> RichesItems = new List<RichesItemConfig>();
        public static readonly List<LegendaryRuneDef> LegendaryRunes = new List<LegendaryRuneDef>();

        /// <summary>
        /// Must be called with the plugin's ConfigFile before any other member is used. The general
        /// switches are bound first, so Enabled is non-null by the time the rune lists exist.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("0 - General", "Enabled", true, "Master switch for Meltemex Etched Runes.");
            SellRichesAtHaldor = cfg.Bind("0 - General", "SellRichesAtHaldor", true, "Offer pre-etched Riches / utility runestones in Haldor's shop.");
            SellSetRunesAtHaldor = cfg.Bind("0 - General", "SellSetRunesAtHaldor", true, "Offer legendary set identity runes in Haldor's shop.");

            BindRiches(cfg);
            BindLegendary(cfg);
        }

        /// <summary>
        /// True only when both the master switch and the item's own switch are on. A null item, or
        /// an item whose Enabled entry was never bound, yields false instead of throwing. The
        /// master Enabled is read first and without a null check, so calling this before Bind
        /// throws.
        /// </summary>
        public static bool IsRichesEnabled(RichesItemConfig c) => Enabled.Value && c != null && c.Enabled != null && c.Enabled.Value;
        /// <summary>
        /// Same rule as IsRichesEnabled, applied to a set rune definition.
        /// </summary>
        public static bool IsLegendaryEnabled(LegendaryRuneDef d) => Enabled.Value && d != null && d.Enabled != null && d.Enabled.Value;

        /// <summary>
        /// Five Riches tiers whose value and price rise together (2/350, 8/700, 14/1400, 20/2400,
        /// 25/4000), plus two utility runes at Epic rarity with value 1.
        /// </summary>
        private static void BindRiches(ConfigFile cfg)
        {
            // The arguments are label, prefab, effect, value, rarity, price and stack. This line
            // yields section "1 - Riches / Magic" with a 2% Riches effect for 350 coins.
            AddRiches(cfg, "Magic", "EtchedRunestoneMagic", "Riches", 2f, "Magic", 350, 1);
            AddRiches(cfg, "Rare", "EtchedRunestoneRare", "Riches", 8f, "Rare", 700, 1);
            AddRiches(cfg, "Epic", "EtchedRunestoneEpic", "Riches", 14f, "Epic", 1400, 1);
            AddRiches(cfg, "Legendary", "EtchedRunestoneLegendary", "Riches", 20f, "Legendary", 2400, 1);
            AddRiches(cfg, "Mythic", "EtchedRunestoneMythic", "Riches", 25f, "Mythic", 4000, 1);
            // Shares the Epic prefab with the Epic Riches rune but gets its own section, so its
            // price and effect are tuned separately.
            AddRiches(cfg, "FeatherFall_Epic", "EtchedRunestoneEpic", "Feather Fall", 1f, "Epic", 1800, 1);
            AddRiches(cfg, "AirJump_Epic", "EtchedRunestoneEpic", "Air Jump", 1f, "Epic", 2200, 1);
        }

        /// <summary>
        /// Builds the section name from the label, e.g. "1 - Riches / AirJump_Epic". Labels must
        /// stay unique, because a repeated label would put two items under the same section and
        /// keys.
        /// </summary>
        private static void AddRiches(ConfigFile cfg, string label, string prefab, string enchant, float value, string rarity, int price, int stack)
        {
            string section = "1 - Riches / " + label;
            // Each Bind call either creates the entry with the given default or returns the value
            // already saved in the file for that section and key.
            var item = new RichesItemConfig
            {
                Label = label,
                Enabled = cfg.Bind(section, "Enabled", true, "Sell this etched runestone at Haldor."),
                Prefab = cfg.Bind(section, "Prefab", prefab, "Base Epic Loot etched-runestone prefab to clone."),
                Enchantment = cfg.Bind(section, "Enchantment", enchant, "Epic Loot effect type (Riches, Feather Fall, Air Jump, …)."),
                EnchantmentValue = cfg.Bind(section, "EnchantmentValue", value, "Fixed effect value. Riches is percent gold-on-kill."),
                Rarity = cfg.Bind(section, "Rarity", rarity, "Displayed / stored rarity: Magic, Rare, Epic, Legendary, Mythic."),
                Price = cfg.Bind(section, "Price", price, "Haldor coin price."),
                Stack = cfg.Bind(section, "Stack", stack, "Stack size offered per purchase.")
            };
            // List order follows the call order in BindRiches.
            RichesItems.Add(item);
        }

        /// <summary>
        /// Defines 93 set runes in 23 families: four pieces per family, except Fylgja, which has
        /// five (bow, weapon, hood, jerkin, cape). The arguments are key, prefab name, display
        /// name, legendary id, item types, skill types, refuse-parry flag, price and family.
        /// Heimdall pieces default to 3000 coins and all others to 3200.
        /// </summary>
        private static void BindLegendary(ConfigFile cfg)
        {
            // The first of the two shields that refuse parry-bonus shields by default.
            AddSet(cfg, "Heimdall_TowerShield", "Meltemex_LegRune_Heimdall_TowerShield", "Etched Rune: Heimdall Tower Shield", "HeimdallTowerShield", "Shield", "", true, 3000, "Heimdall");
            AddSet(cfg, "Heimdall_Helmet", "Meltemex_LegRune_Heimdall_Helmet", "Etched Rune: Heimdall Helmet", "HeimdallHelmet", "Helmet", "", false, 3000, "Heimdall");
            AddSet(cfg, "Heimdall_Chest", "Meltemex_LegRune_Heimdall_Chest", "Etched Rune: Heimdall Chest", "HeimdallChest", "Chest", "", false, 3000, "Heimdall");
            AddSet(cfg, "Heimdall_Legs", "Meltemex_LegRune_Heimdall_Legs", "Etched Rune: Heimdall Legs", "HeimdallLegs", "Legs", "", false, 3000, "Heimdall");
            AddSet(cfg, "Ragnar_BattleAxe", "Meltemex_LegRune_Ragnar_BattleAxe", "Etched Rune: Ragnar Battleaxe", "RagnarBattleAxe", "TwoHandedWeapon", "Axes", false, 3000, "Ragnar");
            AddSet(cfg, "Ragnar_Cape", "Meltemex_LegRune_Ragnar_Cape", "Etched Rune: Ragnar Cape", "RagnarCape", "Shoulder", "", false, 3000, "Ragnar");
            AddSet(cfg, "Ragnar_Chest", "Meltemex_LegRune_Ragnar_Chest", "Etched Rune: Ragnar Chest", "RagnarChest", "Chest", "", false, 3000, "Ragnar");
            AddSet(cfg, "Ragnar_Legs", "Meltemex_LegRune_Ragnar_Legs", "Etched Rune: Ragnar Legs", "RagnarLegs", "Legs", "", false, 3000, "Ragnar");
            AddSet(cfg, "Thor_Maul", "Meltemex_LegRune_Thor_Maul", "Etched Rune: Thor Maul", "ThorMaul", "TwoHandedWeapon", "Clubs", false, 3200, "Thor");
            AddSet(cfg, "Thor_Helm", "Meltemex_LegRune_Thor_Helm", "Etched Rune: Thor Helm", "ThorHelm", "Helmet", "", false, 3200, "Thor");
            AddSet(cfg, "Thor_Chest", "Meltemex_LegRune_Thor_Chest", "Etched Rune: Thor Chest", "ThorChest", "Chest", "", false, 3200, "Thor");
            AddSet(cfg, "Thor_Legs", "Meltemex_LegRune_Thor_Legs", "Etched Rune: Thor Legs", "ThorLegs", "Legs", "", false, 3200, "Thor");
            AddSet(cfg, "Dverger_Crossbow", "Meltemex_LegRune_Dverger_Crossbow", "Etched Rune: Dverger Arsenal Crossbow", "DvergerArsenalCrossbow", "Bow", "Crossbows", false, 3200, "DvergerArsenal");
            AddSet(cfg, "Dverger_Helm", "Meltemex_LegRune_Dverger_Helm", "Etched Rune: Dverger Arsenal Helm", "DvergerArsenalHelm", "Helmet", "", false, 3200, "DvergerArsenal");
            AddSet(cfg, "Dverger_Cloak", "Meltemex_LegRune_Dverger_Cloak", "Etched Rune: Dverger Arsenal Cloak", "DvergerArsenalCloak", "Shoulder", "", false, 3200, "DvergerArsenal");
            AddSet(cfg, "Dverger_Chest", "Meltemex_LegRune_Dverger_Chest", "Etched Rune: Dverger Arsenal Chest", "DvergerArsenalChest", "Chest", "", false, 3200, "DvergerArsenal");
            AddSet(cfg, "Loki_Knife", "Meltemex_LegRune_Loki_Knife", "Etched Rune: Loki Knife", "LokiKnife", "OneHandedWeapon", "Knives", false, 3200, "Loki");
            AddSet(cfg, "Loki_Hood", "Meltemex_LegRune_Loki_Hood", "Etched Rune: Loki Hood", "LokiHood", "Helmet", "", false, 3200, "Loki");
            AddSet(cfg, "Loki_Chest", "Meltemex_LegRune_Loki_Chest", "Etched Rune: Loki Chest", "LokiChest", "Chest", "", false, 3200, "Loki");
            AddSet(cfg, "Loki_Legs", "Meltemex_LegRune_Loki_Legs", "Etched Rune: Loki Legs", "LokiLegs", "Legs", "", false, 3200, "Loki");
            AddSet(cfg, "Egil_Bow", "Meltemex_LegRune_Egil_Bow", "Etched Rune: Egil Bow", "EgilBow", "Bow", "Bows", false, 3200, "Egil");
            AddSet(cfg, "Egil_Hood", "Meltemex_LegRune_Egil_Hood", "Etched Rune: Egil Hood", "EgilHood", "Helmet", "", false, 3200, "Egil");
            AddSet(cfg, "Egil_Cloak", "Meltemex_LegRune_Egil_Cloak", "Etched Rune: Egil Cloak", "EgilCloak", "Shoulder", "", false, 3200, "Egil");
            AddSet(cfg, "Egil_Legs", "Meltemex_LegRune_Egil_Legs", "Etched Rune: Egil Legs", "EgilLegs", "Legs", "", false, 3200, "Egil");
            AddSet(cfg, "Elivagar_Hood", "Meltemex_LegRune_Elivagar_Hood", "Etched Rune: Elivagar Hood", "ElivagarHood", "Helmet", "", false, 3200, "Elivagar");
            AddSet(cfg, "Elivagar_Robe", "Meltemex_LegRune_Elivagar_Robe", "Etched Rune: Elivagar Robe", "ElivagarRobe", "Chest", "", false, 3200, "Elivagar");
            AddSet(cfg, "Elivagar_Legs", "Meltemex_LegRune_Elivagar_Legs", "Etched Rune: Elivagar Legs", "ElivagarLegs", "Legs", "", false, 3200, "Elivagar");
            AddSet(cfg, "Elivagar_Cape", "Meltemex_LegRune_Elivagar_Cape", "Etched Rune: Elivagar Cape", "ElivagarCape", "Shoulder", "", false, 3200, "Elivagar");
            AddSet(cfg, "Fylgja_Bow", "Meltemex_LegRune_Fylgja_Bow", "Etched Rune: Fylgja Bow", "FylgjaBow", "Bow", "Bows", false, 3200, "Fylgja");
            // Empty item types with a broad skill list, so this rune is limited only by weapon
            // skill.
            AddSet(cfg, "Fylgja_Weapon", "Meltemex_LegRune_Fylgja_Weapon", "Etched Rune: Fylgja Weapon", "FylgjaWeapon", "", "Swords,Knives,Axes,Clubs,Spears,Polearms,Sledges,TwoHandAxes,Fists", false, 3200, "Fylgja");
            AddSet(cfg, "Fylgja_Hood", "Meltemex_LegRune_Fylgja_Hood", "Etched Rune: Fylgja Hood", "FylgjaHood", "Helmet", "", false, 3200, "Fylgja");
            AddSet(cfg, "Fylgja_Jerkin", "Meltemex_LegRune_Fylgja_Jerkin", "Etched Rune: Fylgja Jerkin", "FylgjaJerkin", "Chest", "", false, 3200, "Fylgja");
            AddSet(cfg, "Fylgja_Cape", "Meltemex_LegRune_Fylgja_Cape", "Etched Rune: Fylgja Cape", "FylgjaCape", "Shoulder", "", false, 3200, "Fylgja");
            // Also leaves item types empty and filters by the Spears skill alone, whereas
            // Jormungandr_Spear also requires OneHandedWeapon.
            AddSet(cfg, "Freyja_Spear", "Meltemex_LegRune_Freyja_Spear", "Etched Rune: Freyja Spear", "FreyjaSpear", "", "Spears", false, 3200, "Freyja");
            AddSet(cfg, "Freyja_Helm", "Meltemex_LegRune_Freyja_Helm", "Etched Rune: Freyja Helm", "FreyjaHelm", "Helmet", "", false, 3200, "Freyja");
            AddSet(cfg, "Freyja_Chest", "Meltemex_LegRune_Freyja_Chest", "Etched Rune: Freyja Chest", "FreyjaChest", "Chest", "", false, 3200, "Freyja");
            AddSet(cfg, "Freyja_Cloak", "Meltemex_LegRune_Freyja_Cloak", "Etched Rune: Freyja Cloak", "FreyjaCloak", "Shoulder", "", false, 3200, "Freyja");
            AddSet(cfg, "Bolthorn_Crossbow", "Meltemex_LegRune_Bolthorn_Crossbow", "Etched Rune: Bolthorn Crossbow", "BolthornCrossbow", "Bow", "Crossbows", false, 3200, "Bolthorn");
            AddSet(cfg, "Bolthorn_Helm", "Meltemex_LegRune_Bolthorn_Helm", "Etched Rune: Bolthorn Helm", "BolthornHelm", "Helmet", "", false, 3200, "Bolthorn");
            AddSet(cfg, "Bolthorn_Chest", "Meltemex_LegRune_Bolthorn_Chest", "Etched Rune: Bolthorn Chest", "BolthornChest", "Chest", "", false, 3200, "Bolthorn");
            AddSet(cfg, "Bolthorn_Legs", "Meltemex_LegRune_Bolthorn_Legs", "Etched Rune: Bolthorn Legs", "BolthornLegs", "Legs", "", false, 3200, "Bolthorn");
            AddSet(cfg, "Heidr_Bow", "Meltemex_LegRune_Heidr_Bow", "Etched Rune: Heidr Bow", "HeidrBow", "Bow", "Bows", false, 3200, "Heidr");
            AddSet(cfg, "Heidr_Hood", "Meltemex_LegRune_Heidr_Hood", "Etched Rune: Heidr Hood", "HeidrHood", "Helmet", "", false, 3200, "Heidr");
            AddSet(cfg, "Heidr_Robe", "Meltemex_LegRune_Heidr_Robe", "Etched Rune: Heidr Robe", "HeidrRobe", "Chest", "", false, 3200, "Heidr");
            AddSet(cfg, "Heidr_Mantle", "Meltemex_LegRune_Heidr_Mantle", "Etched Rune: Heidr Mantle", "HeidrMantle", "Shoulder", "", false, 3200, "Heidr");
            AddSet(cfg, "Mimir_Hood", "Meltemex_LegRune_Mimir_Hood", "Etched Rune: Mimir Hood", "MimirHood", "Helmet", "", false, 3200, "Mimir");
            AddSet(cfg, "Mimir_Robe", "Meltemex_LegRune_Mimir_Robe", "Etched Rune: Mimir Robe", "MimirRobe", "Chest", "", false, 3200, "Mimir");
            AddSet(cfg, "Mimir_Legs", "Meltemex_LegRune_Mimir_Legs", "Etched Rune: Mimir Legs", "MimirLegs", "Legs", "", false, 3200, "Mimir");
            AddSet(cfg, "Mimir_Cape", "Meltemex_LegRune_Mimir_Cape", "Etched Rune: Mimir Cape", "MimirCape", "Shoulder", "", false, 3200, "Mimir");
            // Lists two item types, so both one- and two-handed swords match.
            AddSet(cfg, "Einherjar_Sword", "Meltemex_LegRune_Einherjar_Sword", "Etched Rune: Einherjar Sword", "EinherjarSword", "OneHandedWeapon,TwoHandedWeapon", "Swords", false, 3200, "Einherjar");
            AddSet(cfg, "Einherjar_Helm", "Meltemex_LegRune_Einherjar_Helm", "Etched Rune: Einherjar Helm", "EinherjarHelm", "Helmet", "", false, 3200, "Einherjar");
            AddSet(cfg, "Einherjar_Chest", "Meltemex_LegRune_Einherjar_Chest", "Etched Rune: Einherjar Chest", "EinherjarChest", "Chest", "", false, 3200, "Einherjar");
            AddSet(cfg, "Einherjar_Legs", "Meltemex_LegRune_Einherjar_Legs", "Etched Rune: Einherjar Legs", "EinherjarLegs", "Legs", "", false, 3200, "Einherjar");
            AddSet(cfg, "Ullr_HuntBow", "Meltemex_LegRune_Ullr_HuntBow", "Etched Rune: Ullr Hunt Bow", "UllrHuntBow", "Bow", "Bows", false, 3200, "Ullr");
            AddSet(cfg, "Ullr_Hood", "Meltemex_LegRune_Ullr_Hood", "Etched Rune: Ullr Hood", "UllrHood", "Helmet", "", false, 3200, "Ullr");
            AddSet(cfg, "Ullr_Chest", "Meltemex_LegRune_Ullr_Chest", "Etched Rune: Ullr Chest", "UllrChest", "Chest", "", false, 3200, "Ullr");
            AddSet(cfg, "Ullr_Legs", "Meltemex_LegRune_Ullr_Legs", "Etched Rune: Ullr Legs", "UllrLegs", "Legs", "", false, 3200, "Ullr");
            // Staff runes narrow by magic skill; Hel uses BloodMagic and Gullveig uses
            // ElementalMagic.
            AddSet(cfg, "Hel_Staff", "Meltemex_LegRune_Hel_Staff", "Etched Rune: Hel Staff", "HelStaff", "Staff", "BloodMagic", false, 3200, "Hel");
            AddSet(cfg, "Hel_Hood", "Meltemex_LegRune_Hel_Hood", "Etched Rune: Hel Hood", "HelHood", "Helmet", "", false, 3200, "Hel");
            AddSet(cfg, "Hel_Robe", "Meltemex_LegRune_Hel_Robe", "Etched Rune: Hel Robe", "HelRobe", "Chest", "", false, 3200, "Hel");
            AddSet(cfg, "Hel_Mantle", "Meltemex_LegRune_Hel_Mantle", "Etched Rune: Hel Mantle", "HelMantle", "Shoulder", "", false, 3200, "Hel");
            AddSet(cfg, "Huldra_Knife", "Meltemex_LegRune_Huldra_Knife", "Etched Rune: Huldra Knife", "HuldraKnife", "OneHandedWeapon", "Knives", false, 3200, "Huldra");
            AddSet(cfg, "Huldra_Hood", "Meltemex_LegRune_Huldra_Hood", "Etched Rune: Huldra Hood", "HuldraHood", "Helmet", "", false, 3200, "Huldra");
            AddSet(cfg, "Huldra_Chest", "Meltemex_LegRune_Huldra_Chest", "Etched Rune: Huldra Chest", "HuldraChest", "Chest", "", false, 3200, "Huldra");
            AddSet(cfg, "Huldra_Cape", "Meltemex_LegRune_Huldra_Cape", "Etched Rune: Huldra Cape", "HuldraCape", "Shoulder", "", false, 3200, "Huldra");
            AddSet(cfg, "Surtr_Weapon", "Meltemex_LegRune_Surtr_Weapon", "Etched Rune: Surtr Weapon", "SurtrWeapon", "TwoHandedWeapon", "Axes,Swords", false, 3200, "Surtr");
            AddSet(cfg, "Surtr_Helm", "Meltemex_LegRune_Surtr_Helm", "Etched Rune: Surtr Helm", "SurtrHelm", "Helmet", "", false, 3200, "Surtr");
            AddSet(cfg, "Surtr_Chest", "Meltemex_LegRune_Surtr_Chest", "Etched Rune: Surtr Chest", "SurtrChest", "Chest", "", false, 3200, "Surtr");
            AddSet(cfg, "Surtr_Legs", "Meltemex_LegRune_Surtr_Legs", "Etched Rune: Surtr Legs", "SurtrLegs", "Legs", "", false, 3200, "Surtr");
            AddSet(cfg, "HelCourt_Helm", "Meltemex_LegRune_HelCourt_Helm", "Etched Rune: Hel Court Helm", "HelCourtHelm", "Helmet", "", false, 3200, "HelCourt");
            AddSet(cfg, "HelCourt_Chest", "Meltemex_LegRune_HelCourt_Chest", "Etched Rune: Hel Court Chest", "HelCourtChest", "Chest", "", false, 3200, "HelCourt");
            AddSet(cfg, "HelCourt_Legs", "Meltemex_LegRune_HelCourt_Legs", "Etched Rune: Hel Court Legs", "HelCourtLegs", "Legs", "", false, 3200, "HelCourt");
            AddSet(cfg, "HelCourt_Cape", "Meltemex_LegRune_HelCourt_Cape", "Etched Rune: Hel Court Cape", "HelCourtCape", "Shoulder", "", false, 3200, "HelCourt");
            // The second shield rune with RequireNoParryPower set to true.
            AddSet(cfg, "Hrungnir_Shield", "Meltemex_LegRune_Hrungnir_Shield", "Etched Rune: Hrungnir Shield", "HrungnirShield", "Shield", "", true, 3200, "Hrungnir");
            AddSet(cfg, "Hrungnir_Helm", "Meltemex_LegRune_Hrungnir_Helm", "Etched Rune: Hrungnir Helm", "HrungnirHelm", "Helmet", "", false, 3200, "Hrungnir");
            AddSet(cfg, "Hrungnir_Chest", "Meltemex_LegRune_Hrungnir_Chest", "Etched Rune: Hrungnir Chest", "HrungnirChest", "Chest", "", false, 3200, "Hrungnir");
            AddSet(cfg, "Hrungnir_Legs", "Meltemex_LegRune_Hrungnir_Legs", "Etched Rune: Hrungnir Legs", "HrungnirLegs", "Legs", "", false, 3200, "Hrungnir");
            AddSet(cfg, "Svalinn_Shield", "Meltemex_LegRune_Svalinn_Shield", "Etched Rune: Svalinn Shield", "SvalinnShield", "Shield", "", false, 3200, "Svalinn");
            AddSet(cfg, "Svalinn_Helm", "Meltemex_LegRune_Svalinn_Helm", "Etched Rune: Svalinn Helm", "SvalinnHelm", "Helmet", "", false, 3200, "Svalinn");
            AddSet(cfg, "Svalinn_Chest", "Meltemex_LegRune_Svalinn_Chest", "Etched Rune: Svalinn Chest", "SvalinnChest", "Chest", "", false, 3200, "Svalinn");
            AddSet(cfg, "Svalinn_Legs", "Meltemex_LegRune_Svalinn_Legs", "Etched Rune: Svalinn Legs", "SvalinnLegs", "Legs", "", false, 3200, "Svalinn");
            AddSet(cfg, "Jormungandr_Spear", "Meltemex_LegRune_Jormungandr_Spear", "Etched Rune: Jormungandr Spear", "JormungandrSpear", "OneHandedWeapon", "Spears", false, 3200, "Jormungandr");
            AddSet(cfg, "Jormungandr_Helm", "Meltemex_LegRune_Jormungandr_Helm", "Etched Rune: Jormungandr Helm", "JormungandrHelm", "Helmet", "", false, 3200, "Jormungandr");
            AddSet(cfg, "Jormungandr_Chest", "Meltemex_LegRune_Jormungandr_Chest", "Etched Rune: Jormungandr Chest", "JormungandrChest", "Chest", "", false, 3200, "Jormungandr");
            AddSet(cfg, "Jormungandr_Legs", "Meltemex_LegRune_Jormungandr_Legs", "Etched Rune: Jormungandr Legs", "JormungandrLegs", "Legs", "", false, 3200, "Jormungandr");
            AddSet(cfg, "Gullveig_Staff", "Meltemex_LegRune_Gullveig_Staff", "Etched Rune: Gullveig Staff", "GullveigStaff", "Staff", "ElementalMagic", false, 3200, "Gullveig");
            AddSet(cfg, "Gullveig_Hood", "Meltemex_LegRune_Gullveig_Hood", "Etched Rune: Gullveig Hood", "GullveigHood", "Helmet", "", false, 3200, "Gullveig");
            AddSet(cfg, "Gullveig_Robe", "Meltemex_LegRune_Gullveig_Robe", "Etched Rune: Gullveig Robe", "GullveigRobe", "Chest", "", false, 3200, "Gullveig");
            AddSet(cfg, "Gullveig_Cape", "Meltemex_LegRune_Gullveig_Cape", "Etched Rune: Gullveig Cape", "GullveigCape", "Shoulder", "", false, 3200, "Gullveig");
            // Two-handed only, but accepts four weapon skills.
            AddSet(cfg, "GiantsBlood_TwoHanded", "Meltemex_LegRune_GiantsBlood_TwoHanded", "Etched Rune: Giants Blood Weapon", "GiantsBloodTwoHandedWeapon", "TwoHandedWeapon", "Axes,Clubs,Swords,Polearms", false, 3200, "GiantsBlood");
            AddSet(cfg, "GiantsBlood_Helm", "Meltemex_LegRune_GiantsBlood_Helm", "Etched Rune: Giants Blood Helm", "GiantsBloodHelm", "Helmet", "", false, 3200, "GiantsBlood");
            AddSet(cfg, "GiantsBlood_Chest", "Meltemex_LegRune_GiantsBlood_Chest", "Etched Rune: Giants Blood Chest", "GiantsBloodChest", "Chest", "", false, 3200, "GiantsBlood");
            AddSet(cfg, "GiantsBlood_Legs", "Meltemex_LegRune_GiantsBlood_Legs", "Etched Rune: Giants Blood Legs", "GiantsBloodLegs", "Legs", "", false, 3200, "GiantsBlood");
        }

        /// <summary>
        /// Builds the section name from the key, e.g. "2 - Set Runes / Thor_Maul". Two settings are
        /// not parameters: BasePrefab always defaults to EtchedRunestoneLegendary and Stack to 1,
        /// although both can still be overridden in the file.
        /// </summary>
        private static void AddSet(ConfigFile cfg, string key, string prefabName, string displayName, string legendaryId, string itemTypes, string skillTypes, bool requireNoParry, int price, string family)
        {
            string section = "2 - Set Runes / " + key;
            var d = new LegendaryRuneDef
            {
                Key = key,
                PrefabName = prefabName,
                SetFamily = family,
                Enabled = cfg.Bind(section, "Enabled", true, "Register this set rune."),
                DisplayName = cfg.Bind(section, "DisplayName", displayName, "Inventory name."),
                LegendaryID = cfg.Bind(section, "LegendaryID", legendaryId, "Epic Loot legendary / set piece id."),
                BasePrefab = cfg.Bind(section, "BasePrefab", "EtchedRunestoneLegendary", "Visual/base prefab."),
                AllowedItemTypes = cfg.Bind(section, "AllowedItemTypes", itemTypes, "Comma-separated ItemDrop.ItemData.ItemType values."),
                AllowedSkillTypes = cfg.Bind(section, "AllowedSkillTypes", skillTypes, "Optional comma-separated Skills.SkillType filter."),
                RequireNoParryPower = cfg.Bind(section, "RequireNoParryPower", requireNoParry, "If true, refuse bucklers (timed-block bonus)."),
                Price = cfg.Bind(section, "Price", price, "Haldor coin price."),
                Stack = cfg.Bind(section, "Stack", 1, "Stack size offered per purchase.")
            };
            // Appended in BindLegendary's call order, so the list order matches the source order.
            LegendaryRunes.Add(d);
        }
    }
}
