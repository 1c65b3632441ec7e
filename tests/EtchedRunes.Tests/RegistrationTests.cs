/*
 * Checks what the plug-in registered at start-up from the saved config file. Riches runes become
 * items whose magic data names their effect, and set runes become items named by their display
 * name. Missing base prefabs fall back to another tier, and saved values win over the defaults.
 * All results come from the host shared by the plugin collection, so the expected counts and names
 * follow that saved file.
 */
using System.Linq;
using EpicLoot;
using Jotunn.Managers;
using Meltemex.EtchedRunes;
using Xunit;
using static EtchedRunes.Tests.PluginHost;

namespace EtchedRunes.Tests
{
    [Collection("plugin")]
    public class RegistrationTests
    {
        /// <summary>
        /// The host is not kept, because the tests reach the plug-in through static helpers and
        /// managers.
        /// </summary>
        public RegistrationTests(PluginHost host)
        {
        }

        [Fact]
        public void EnabledRichesSettingsBecomeItemsCarryingTheirMagic()
        {
            // The Magic rune is off in the saved file, so the Rare one is the first registered.
            ItemDrop.ItemData rare = PrefabData("EtchedRunestoneRare_Orge_1");
            Assert.Equal("Etched Runestone (Rare)", rare.m_shared.m_name);
            Assert.Equal("Pre-etched: Riches 8 [Rare]. Use at the Enchanting Table.", rare.m_shared.m_description);
            string json = API.GetMagicItemJson(rare);
            // Only the start of the stored JSON is matched: Rarity 1 with a single Riches effect
            // of 8, the same value the description shows.
            Assert.StartsWith("{\"Version\":3,\"Rarity\":1,\"Effects\":[{\"Version\":1,\"EffectValue\":8,\"EffectType\":\"Riches\"}]", json);
            // The item data's drop prefab is the registered prefab object itself.
            Assert.Same(Prefab("EtchedRunestoneRare_Orge_1"), rare.m_dropPrefab);
        }

        [Fact]
        public void UtilityRunesAreWrittenUnderTheAddOnsEffectNames()
        {
            ItemDrop.ItemData featherFall = PrefabData("EtchedRunestoneEpic_Orge_5");
            ItemDrop.ItemData airJump = PrefabData("EtchedRunestoneEpic_Orge_6");
            Assert.Equal("Pre-etched: Feather Fall [Epic]. Use at the Enchanting Table.", featherFall.m_shared.m_description);
            Assert.True(API.ItemHasMagicEffect(featherFall, "FeatherFall", false));
            Assert.Equal("Pre-etched: Air Jump [Epic]. Use at the Enchanting Table.", airJump.m_shared.m_description);
            Assert.True(API.ItemHasMagicEffect(airJump, "DoubleJump", false));
        }

        [Fact]
        public void MissingBasePrefabsFallBackToAnotherEtchedTier()
        {
            // The game here has no EtchedRunestoneMythic: the Mythic riches rune takes the first tier
            // that exists, and Thor_Maul, whose saved base is Mythic, the legendary tier.
            Assert.Equal("Pre-etched: Riches 25 [Mythic]. Use at the Enchanting Table.", PrefabData("EtchedRunestoneMagic_Orge_4").m_shared.m_description);
            // Thor_Maul still registers although its saved base is missing, and it takes the saved
            // display name.
            Assert.Equal("Hammer Rune", PrefabData("Meltemex_LegRune_Thor_Maul").m_shared.m_name);
        }

        [Fact]
        public void EnabledSetRuneSettingsBecomeItemsNamedByTheirDisplayName()
        {
            ItemDrop.ItemData helmet = PrefabData("Meltemex_LegRune_Heimdall_Helmet");
            Assert.Equal("Etched Rune: Heimdall Helmet", helmet.m_shared.m_name);
            Assert.Contains("Legendary ID: HeimdallHelmet", helmet.m_shared.m_description);
            Assert.Equal("Etched Runestone (Legendary)", PrefabData("EtchedRunestoneLegendary").m_shared.m_name);
            // 93 set runes are configured and one of them, Loki_Knife, is off, so 92 have prefabs.
            Assert.Equal(92, ModConfig.LegendaryRunes.Count(d => PrefabManager.Instance.GetPrefab(d.PrefabName) != null));
        }

        [Fact]
        public void TheSavedFileOverridesTheDefaults()
        {
            // Magic is absent from the registered riches runes, and Loki_Knife has no prefab,
            // because both are switched off in the saved file.
            Assert.DoesNotContain(RichesRuneManager.Registered.Values, c => c.Label == "Magic");
            Assert.Null(PrefabManager.Instance.GetPrefab("Meltemex_LegRune_Loki_Knife"));
            Assert.Equal("Hammer Rune", ModConfig.LegendaryRunes.Single(d => d.Key == "Thor_Maul").DisplayName.Value);
            Assert.Equal(1234, ModConfig.LegendaryRunes.Single(d => d.Key == "Svalinn_Shield").Price.Value);
            Assert.Equal(1400, ModConfig.RichesItems.Single(c => c.Label == "Epic").Price.Value);
        }
    }
}
