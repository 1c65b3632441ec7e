/*
 * Checks the runes added to trader stock. Haldor's list keeps his own entry first and then gains
 * every registered, enabled rune at its configured price and stack. Other traders are left alone,
 * and the sell switches and the master switch empty the groups they govern. Tests that change a
 * switch set it back in finally, since the config is shared by the whole plugin collection.
 */
using System.Collections.Generic;
using System.Linq;
using Meltemex.EtchedRunes;
using Xunit;
using static EtchedRunes.Tests.PluginHost;

namespace EtchedRunes.Tests
{
    [Collection("plugin")]
    public class ShopTests
    {
        public ShopTests(PluginHost host)
        {
        }

        private static Trader.TradeItem Offered(List<Trader.TradeItem> offer, string prefab)
        {
            // Single also fails the test if a prefab is offered twice.
            return offer.Single(t => t.m_prefab.name == prefab);
        }

        [Fact]
        public void HaldorOffersEveryRegisteredEnabledRuneAfterHisOwnItem()
        {
            List<Trader.TradeItem> offer = MakeTrader("Haldor").GetAvailableItems();
            // His own entry, 6 riches runes (Magic off) and 92 set runes (Loki_Knife off).
            Assert.Equal(1 + 6 + 92, offer.Count);
            // His own entry is still first, at price 5.
            Assert.Equal(5, offer[0].m_price);
            // The runes need no global key, so none of them waits on game progress.
            Assert.All(offer.Skip(1), t => Assert.Equal("", t.m_requiredGlobalKey));
            Assert.Equal((1400, 1), (Offered(offer, "EtchedRunestoneEpic_Orge_2").m_price, Offered(offer, "EtchedRunestoneEpic_Orge_2").m_stack));
            Assert.Equal(1234, Offered(offer, "Meltemex_LegRune_Svalinn_Shield").m_price);
            Assert.DoesNotContain(offer, t => t.m_prefab.name == "Meltemex_LegRune_Loki_Knife");
        }

        [Fact]
        public void PriceAndStackOfZeroAreSoldAsOne()
        {
            Trader.TradeItem rare = Offered(MakeTrader("Haldor").GetAvailableItems(), "EtchedRunestoneRare_Orge_1");
            // The saved price and stack of this rune are 0, and both reach the shop as 1.
            Assert.Equal((1, 1), (rare.m_price, rare.m_stack));
        }

        [Theory]
        [InlineData("Haldor", true)]
        [InlineData("Trader(Clone)", true)]
        [InlineData("Hildir", false)]
        [InlineData("Trader_Hildir", false)]
        [InlineData("BogWitch_Trader", false)]
        public void OnlyHaldorsShopGainsRunes(string traderName, bool gains)
        {
            // 99 is the full list of 1 + 6 + 92 entries. Trader(Clone) gains the runes too, but
            // Trader_Hildir and BogWitch_Trader keep their single entry, so a name containing
            // Trader is not enough.
            Assert.Equal(gains ? 99 : 1, MakeTrader(traderName).GetAvailableItems().Count);
        }

        [Fact]
        public void EachSellSwitchTakesItsGroupOutOfTheShop()
        {
            try
            {
                ModConfig.SellRichesAtHaldor.Value = false;
                List<Trader.TradeItem> offer = MakeTrader("Haldor").GetAvailableItems();
                Assert.Equal(1 + 92, offer.Count);
                Assert.DoesNotContain(offer, t => t.m_prefab.name.Contains("_Orge_"));
                ModConfig.SellRichesAtHaldor.Value = true;
                ModConfig.SellSetRunesAtHaldor.Value = false;
                // With only riches runes on sale, the list holds 1 + 6 = 7 entries.
                Assert.Equal(1 + 6, MakeTrader("Haldor").GetAvailableItems().Count);
            }
            finally
            {
                ModConfig.SellRichesAtHaldor.Value = true;
                ModConfig.SellSetRunesAtHaldor.Value = true;
            }
        }

        [Fact]
        public void MasterSwitchOffRegistersAndSellsNothing()
        {
            try
            {
                // Registration is run again with the switch off, so that its log can be checked.
                ModConfig.Enabled.Value = false;
                string log = Capture(() =>
                {
                    RichesRuneManager.RegisterAll();
                    LegendaryRuneManager.RegisterAll();
                });
                Assert.DoesNotContain("Registered", log);
                // Runes registered earlier in the run are not sold while the switch is off.
                Assert.Single(MakeTrader("Haldor").GetAvailableItems());
            }
            finally
            {
                ModConfig.Enabled.Value = true;
            }
        }
    }
}
