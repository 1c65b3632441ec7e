/*
 * Checks, through the add-on's API, how the running plug-in handles item magic: spawned riches
 * runes carry it, runes gain it on entering an inventory without overwriting it, and stray magic
 * leaves materials but not gear or runestones.
 */
using EpicLoot;
using UnityEngine;
using Xunit;
using static EtchedRunes.Tests.PluginHost;

namespace EtchedRunes.Tests
{
    [Collection("plugin")]
    public class MagicTests
    {
        /// <summary>
        /// A JSON object with one ModifyArmor effect, so ApplyMagicItemJson accepts and stores it.
        /// </summary>
        private const string StrayMagic = "{\"Version\":3,\"Rarity\":0,\"Effects\":[{\"Version\":1,\"EffectValue\":3,\"EffectType\":\"ModifyArmor\"}]}";

        /// <summary>
        /// Asking for the fixture makes xUnit start the plug-in once for the collection before any
        /// test runs.
        /// </summary>
        public MagicTests(PluginHost host)
        {
        }

        [Fact]
        public void SpawnedRichesRuneCarriesItsEtchedMagic()
        {
            // Asserts that the spawned item data is a copy and still finds the Riches effect,
            // compared case-sensitively.
            ItemDrop.ItemData spawned = Object.Instantiate(Prefab("EtchedRunestoneRare_Orge_1")).GetComponent<ItemDrop>().m_itemData;
            Assert.NotSame(PrefabData("EtchedRunestoneRare_Orge_1"), spawned);
            Assert.True(API.ItemHasMagicEffect(spawned, "Riches", false));
        }

        [Fact]
        public void RichesRuneAddedToAnInventoryGetsItsMagicWrittenOnce()
        {
            // A purchased copy starts without magic; it is present only after AddItem.
            ItemDrop.ItemData bought = Bought("EtchedRunestoneEpic_Orge_6");
            Assert.Null(API.GetMagicItemJson(bought));
            Inventory inventory = new Inventory(8, 4);
            inventory.AddItem(bought);
            string etched = API.GetMagicItemJson(bought);
            Assert.Contains("\"EffectType\":\"DoubleJump\"", etched);

            // Magic that already holds the effect is left as it is when the rune is added again.
            string tuned = etched.Replace("\"EffectValue\":1", "\"EffectValue\":2");
            API.ApplyMagicItemJson(bought, tuned);
            // The same object goes into a second slot; its edited magic must survive unchanged.
            inventory.AddItem(bought);
            Assert.Equal(tuned, API.GetMagicItemJson(bought));
        }

        [Fact]
        public void StonesAndMaterialsLoseStrayMagicButGearAndRunestonesKeepIt()
        {
            ItemDrop.ItemData stone = Object.Instantiate(Prefab("Stone")).GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData wood = Gear("Wood", ItemDrop.ItemData.ItemType.Material);
            ItemDrop.ItemData helmet = Gear("Helmet", ItemDrop.ItemData.ItemType.Helmet);
            // The runestone keeps the default item type None; stone and wood are Material, and of
            // these four only the Material items lose the magic.
            ItemDrop.ItemData runestone = Bought("EtchedRunestoneEpic");
            Inventory inventory = new Inventory(8, 4);
            foreach (ItemDrop.ItemData item in new[] { stone, wood, helmet, runestone })
            {
                API.ApplyMagicItemJson(item, StrayMagic);
                inventory.AddItem(item);
            }
            Assert.False(API.IsMagicItem(stone));
            Assert.False(API.IsMagicItem(wood));
            Assert.Equal(StrayMagic, API.GetMagicItemJson(helmet));
            Assert.Equal(StrayMagic, API.GetMagicItemJson(runestone));
        }
    }
}
