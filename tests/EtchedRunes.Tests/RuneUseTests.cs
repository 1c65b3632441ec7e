/*
 * Exercises using a set rune from an inventory. A bought rune etches the item in the top-left
 * slot, writes legendary fields into its EpicLoot magic JSON and is used up. Bad targets leave
 * both items unchanged and show a center message. CanApplyTo decides fit from item types, skill
 * and parry bonus, and any other use goes to the game. Each test builds a fresh 8 by 4 inventory
 * and puts the target in first, so the target lands at slot (0,0) and the rune at (1,0), then
 * reads the results from the captured output and the magic JSON.
 */
using System.Linq;
using EpicLoot;
using Meltemex.EtchedRunes;
using Xunit;
using static EtchedRunes.Tests.PluginHost;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace EtchedRunes.Tests
{
    [Collection("plugin")]
    public class RuneUseTests
    {
        public RuneUseTests(PluginHost host)
        {
        }

        /// <summary>Puts the target (if any) and then a bought rune in a new inventory, and uses the rune from the inventory screen.</summary>
        private static string UseRune(string key, ItemDrop.ItemData target, out Inventory inventory, out ItemDrop.ItemData rune)
        {
            Inventory bag = new Inventory(8, 4);
            if (target != null) bag.AddItem(target);
            ItemDrop.ItemData bought = Bought("Meltemex_LegRune_" + key);
            bag.AddItem(bought);
            inventory = bag;
            rune = bought;
            // Passing true marks the use as coming from the inventory screen, which is the case
            // the rune handles itself.
            return Capture(() => Player.UseItem(bag, bought, true));
        }

        /// <summary>
        /// Single fails the test if the key is missing or is listed twice.
        /// </summary>
        private static LegendaryRuneDef Rune(string key)
        {
            return ModConfig.LegendaryRunes.Single(d => d.Key == key);
        }

        [Fact]
        public void UsingASetRuneEtchesTheTopLeftItemAndUsesUpTheRune()
        {
            ItemDrop.ItemData helmet = Gear("Iron helmet", ItemType.Helmet);
            string output = UseRune("Heimdall_Helmet", helmet, out Inventory inventory, out ItemDrop.ItemData rune);
            Assert.Contains("[Center message] Successfully etched: Etched Rune: Heimdall Helmet", output);
            // A plain item gets Rarity 3, no effects, the set's type name, LegendaryID and SetID,
            // and IsUnidentified set to false.
            Assert.Equal("{\"Version\":3,\"Rarity\":3,\"Effects\":[],\"TypeNameOverride\":\"Helm of Heimdall\",\"LegendaryID\":\"HeimdallHelmet\",\"SetID\":\"Heimdall\",\"IsUnidentified\":false}",
                API.GetMagicItemJson(helmet));
            // The rune's slot (1,0) is empty and its stack is 0, so one use consumes it.
            Assert.Null(inventory.GetItemAt(1, 0));
            Assert.Equal(0, rune.m_stack);
        }

        [Fact]
        public void ExistingMagicKeepsItsEffectsAndGainsTheLegendaryFields()
        {
            ItemDrop.ItemData helmet = Gear("Iron helmet", ItemType.Helmet);
            API.ApplyMagicItemJson(helmet, "{\"Version\":3,\"Rarity\":2,\"Effects\":[{\"EffectValue\":5,\"EffectType\":\"ModifyArmor\"}],\"TypeNameOverride\":null,\"LegendaryID\":\"Old\"}");
            UseRune("Heimdall_Helmet", helmet, out _, out _);
            // Rarity 2 and the ModifyArmor effect survive. Only TypeNameOverride, LegendaryID (Old
            // becomes HeimdallHelmet) and the new SetID change, and no IsUnidentified key is
            // added.
            Assert.Equal("{\"Version\":3,\"Rarity\":2,\"Effects\":[{\"EffectValue\":5,\"EffectType\":\"ModifyArmor\"}],\"TypeNameOverride\":\"Helm of Heimdall\",\"LegendaryID\":\"HeimdallHelmet\",\"SetID\":\"Heimdall\"}",
                API.GetMagicItemJson(helmet));
        }

        [Theory]
        [InlineData("HelCourt_Helm", ItemType.Helmet, "HelCourt")]
        [InlineData("Hel_Hood", ItemType.Helmet, "Hel")]
        public void SetPiecesGetTheSetIdOfTheirOwnFamily(string key, ItemType type, string setId)
        {
            ItemDrop.ItemData target = Gear("Hood", type);
            UseRune(key, target, out _, out _);
            // HelCourt_Helm must not take Hel's set ID, even though Hel is the start of its
            // family's name.
            Assert.Contains("\"SetID\":\"" + setId + "\"", API.GetMagicItemJson(target));
        }

        [Fact]
        public void ALegendaryTheAddOnDoesNotKnowGetsTheDefaultNameAndNoSet()
        {
            ItemDrop.ItemData helm = Gear("Helm", ItemType.Helmet);
            UseRune("Thor_Helm", helm, out _, out _);
            // The type name falls back to a localization token ending in the LegendaryID
            // lowercased (ThorHelm becomes thorhelm), and SetID is left out.
            Assert.Equal("{\"Version\":3,\"Rarity\":3,\"Effects\":[],\"TypeNameOverride\":\"$mod_epicloot_l_thorhelm\",\"LegendaryID\":\"ThorHelm\",\"IsUnidentified\":false}",
                API.GetMagicItemJson(helm));
        }

        [Fact]
        public void RefusedUsesShowTheirMessageAndKeepTheRune()
        {
            // Each refusal must leave the rune's stack at 1 in its own slot and give the target no
            // magic JSON.
            void Refused(string key, ItemDrop.ItemData target, string message, bool emptySlot = false)
            {
                Inventory inventory = new Inventory(8, 4);
                if (target != null) inventory.AddItem(target);
                ItemDrop.ItemData rune = Bought("Meltemex_LegRune_" + key);
                inventory.AddItem(rune);
                // Removing the target after the rune is placed empties slot (0,0) while the rune
                // stays at (1,0).
                if (emptySlot) inventory.RemoveItem(target, 1);
                string output = Capture(() => Player.UseItem(inventory, rune, true));
                Assert.Contains("[Center message] " + message, output);
                Assert.Equal(1, rune.m_stack);
                // The rune sits at (0,0) when no target was added and at (1,0) otherwise.
                Assert.Same(rune, inventory.GetItemAt(target == null ? 0 : 1, 0));
                if (target != null) Assert.Null(API.GetMagicItemJson(target));
            }

            Refused("Heimdall_Helmet", Gear("Sword", ItemType.OneHandedWeapon, SkillType.Swords), "This rune cannot be applied to that item.");
            // With no target, the top-left item is the rune itself.
            Refused("Heimdall_Helmet", null, "The rune cannot be applied to itself.");
            Refused("Heimdall_Helmet", Gear("Helmet", ItemType.Helmet), "Place the target item in inventory slot 1 (top-left).", emptySlot: true);
            // Egil_Bow's LegendaryID is empty in the saved file.
            Refused("Egil_Bow", Gear("Bow", ItemType.Bow, SkillType.Bows), "Rune has no LegendaryID configured.");
        }

        [Fact]
        public void ItemTypeSkillAndParryRulesDecideWhatARuneFits()
        {
            // Any listed item type fits; a list holding only unknown names (Heimdall_Chest's saved one) fits nothing.
            Assert.True(LegendaryRuneManager.CanApplyTo(Rune("Einherjar_Sword"), Gear("Greatsword", ItemType.TwoHandedWeapon, SkillType.Swords)));
            Assert.False(LegendaryRuneManager.CanApplyTo(Rune("Einherjar_Sword"), Gear("Bow", ItemType.Bow, SkillType.Swords)));
            Assert.False(LegendaryRuneManager.CanApplyTo(Rune("Heimdall_Chest"), Gear("Chest", ItemType.Chest)));
            // The skill must be listed too; with no item types the skill alone decides.
            Assert.False(LegendaryRuneManager.CanApplyTo(Rune("Ragnar_BattleAxe"), Gear("Greatsword", ItemType.TwoHandedWeapon, SkillType.Swords)));
            Assert.True(LegendaryRuneManager.CanApplyTo(Rune("Freyja_Spear"), Gear("Atgeir", ItemType.TwoHandedWeapon, SkillType.Spears)));
            // A rune that refuses parry shields takes a bonus of exactly 1, not above.
            Assert.True(LegendaryRuneManager.CanApplyTo(Rune("Heimdall_TowerShield"), Gear("Tower", ItemType.Shield, parryBonus: 1f)));
            Assert.False(LegendaryRuneManager.CanApplyTo(Rune("Heimdall_TowerShield"), Gear("Buckler", ItemType.Shield, parryBonus: 1.5f)));
            // Svalinn_Shield does not refuse parry shields, so the same 1.5 buckler fits it.
            Assert.True(LegendaryRuneManager.CanApplyTo(Rune("Svalinn_Shield"), Gear("Buckler", ItemType.Shield, parryBonus: 1.5f)));
        }

        [Fact]
        public void UsingAnyOtherItemGoesOnToTheGamesOwnUse()
        {
            Inventory inventory = new Inventory(8, 4);
            ItemDrop.ItemData mead = Gear("Mead", ItemType.None);
            inventory.AddItem(mead);
            // Mead is not a rune, so the game's own use runs and reports it.
            Assert.Contains("[Center message] Used Mead", Capture(() => Player.UseItem(inventory, mead, true)));

            // A rune used from anywhere but the inventory screen is the game's to use too.
            ItemDrop.ItemData helmet = Gear("Helmet", ItemType.Helmet);
            inventory = new Inventory(8, 4);
            inventory.AddItem(helmet);
            ItemDrop.ItemData rune = Bought("Meltemex_LegRune_Heimdall_Helmet");
            inventory.AddItem(rune);
            Assert.Contains("[Center message] Used Etched Rune: Heimdall Helmet", Capture(() => Player.UseItem(inventory, rune, false)));
            // With false passed as the last argument, the helmet in slot (0,0) gets no magic JSON.
            Assert.Null(API.GetMagicItemJson(helmet));
        }
    }
}
