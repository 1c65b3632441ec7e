/*
 * Entry point that stores the logger, binds every setting through ModConfig.Bind, applies all
 * Harmony patches in this assembly, and defers rune registration until vanilla prefabs exist.
 * Settings are bound before patching so that patches and the prefab callback can read them.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Meltemex.EtchedRunes
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("Meltemex.MoreSetItems", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class EtchedRunesPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "Meltemex.EtchedRunes";
        public const string PluginName = "Meltemex Etched Runes";
        public const string PluginVersion = "1.0.7";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded (Valheim 1.0 / Epic Loot 0.15).");
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes before doing any work, so registration runs at most once per plugin
            // instance.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Only the master switch is checked here; the per-rune switches are covered by the
            // predicates in ModConfig.
            if (!ModConfig.Enabled.Value)
            {
                Log.LogInfo("Mod disabled in config – skipping registration.");
                return;
            }
            RichesRuneManager.RegisterAll();
            LegendaryRuneManager.RegisterAll();
            Log.LogInfo("Etched Runes registration finished.");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this plugin's own Harmony id.
            _harmony?.UnpatchSelf();
        }
    }
}
