/*
 * Checks the plug-in's start-up and shutdown against the host shared by the plugin collection.
 * After start-up, the saved config file holds every setting under its section headers, and the
 * plug-in's Harmony id owns patches on four game methods. Destroying the host object strips those
 * patches again. The second test re-applies them in a finally block, because every class in the
 * collection runs against the same patched game.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Meltemex.EtchedRunes;
using Xunit;
using static EtchedRunes.Tests.PluginHost;

namespace EtchedRunes.Tests
{
    [Collection("plugin")]
    public class PluginLifecycleTests
    {
        private static readonly MethodBase[] PatchedMethods =
        {
            AccessTools.Method(typeof(ItemDrop), "Awake"),
            AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }),
            AccessTools.Method(typeof(Humanoid), "UseItem"),
            AccessTools.Method(typeof(Trader), "GetAvailableItems")
        };

        private readonly PluginHost host;

        public PluginLifecycleTests(PluginHost host)
        {
            this.host = host;
        }

        [Fact]
        public void AwakeBindsEverySettingIntoTheFileAndAppliesAllPatches()
        {
            // Setting lines are counted as lines that are not # comments and contain " = ", so the
            // sum below is 3 + 49 + 837 = 889.
            string[] saved = File.ReadAllLines(ConfigPath);
            Assert.Contains("[0 - General]", saved);
            Assert.Contains("[1 - Riches / AirJump_Epic]", saved);
            Assert.Contains("[2 - Set Runes / GiantsBlood_Legs]", saved);
            // 3 general switches, 7 riches runes of 7 keys, 93 set runes of 9 keys.
            Assert.Equal(3 + 7 * 7 + 93 * 9, saved.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            foreach (MethodBase method in PatchedMethods)
            {
                Assert.Contains(EtchedRunesPlugin.PluginGUID, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            try
            {
                UnityEngine.Object.Destroy(host.Host);
                // GetPatchInfo gives null once a method has no patches left, so the ?. and ??
                // false treat that case as not owned.
                Assert.All(PatchedMethods, method => Assert.False(Harmony.GetPatchInfo(method)?.Owners.Contains(EtchedRunesPlugin.PluginGUID) ?? false));
                // With the patches gone, Haldor's list is back to his own single entry.
                Assert.Single(MakeTrader("Haldor").GetAvailableItems());
            }
            finally
            {
                // The run goes on with the plug-in's patches, as they stood before.
                new Harmony(EtchedRunesPlugin.PluginGUID).PatchAll(typeof(EtchedRunesPlugin).Assembly);
            }
        }
    }
}
