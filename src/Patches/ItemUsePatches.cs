/*
 * Hooks the game through Harmony so that spawned drops and items added to an inventory pass
 * through RichesRuneManager.TryApplyMagicData, and so that using a registered rune from the
 * inventory screen etches the gear in the top-left slot instead of running normal item use. The
 * use-item prefix asks LegendaryRuneManager which rune, if any, the used item is, checks the
 * slot-one target, hands the etching to TryApplyRune, shows the outcome as a centre-screen message
 * and removes one rune only when etching succeeded.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Meltemex.EtchedRunes.Patches
{
    /// <summary>
    /// Applies Riches magic data on item creation and enables rune-on-item usage.
    /// </summary>
    [HarmonyPatch]
    static class ItemUsePatches
    {
        /// <summary>Apply magic to Riches / configured etched runes when items spawn or are added.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        static void ItemDrop_Awake(ItemDrop __instance)
        {
            // Drops without item data are skipped, so this hook only ever hands non-null data to
            // TryApplyMagicData.
            if (__instance == null || __instance.m_itemData == null) return;
            RichesRuneManager.TryApplyMagicData(__instance.m_itemData);
        }

        /// <summary>
        /// The parameter-type array selects the AddItem overload that takes a single ItemData; the
        /// postfix runs after that overload returns.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        static void Inventory_AddItem(ItemDrop.ItemData item)
        {
            RichesRuneManager.TryApplyMagicData(item);
        }

        /// <summary>
        /// When a legendary rune is used from the inventory, apply it to the item in inventory slot 1 (top-left).
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        static bool Humanoid_UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Returning true lets the game's own UseItem run; only uses started from the inventory
            // screen are intercepted, so other callers keep the normal behaviour.
            if (!fromInventoryGui || item == null || __instance == null)
            {
                return true;
            }

            LegendaryRuneDef rune = LegendaryRuneManager.GetRuneByItemData(item);
            if (rune == null)
            {
                return true; // normal use (e.g. consumables)
            }

            ItemDrop.ItemData target = GetSlotOne(inventory);
            if (target == null)
            {
                Say(__instance, "Place the target item in inventory slot 1 (top-left).");
                return false;
            }

            // Without this check, a rune sitting in slot 1 would try to etch itself.
            if (ReferenceEquals(target, item))
            {
                Say(__instance, "The rune cannot be applied to itself. Put a piece of gear in slot 1.");
                return false;
            }

            string message;
            bool ok = LegendaryRuneManager.TryApplyRune(rune, target, out message);
            Say(__instance, string.IsNullOrEmpty(message) ? (ok ? "Rune applied." : "Rune failed.") : message);

            // The rune is consumed only on success; a failed attempt leaves it in the inventory.
            if (ok && inventory != null)
            {
                inventory.RemoveItem(item, 1);
            }

            return false; // don't run vanilla use-item behavior for runes
        }

        private static ItemDrop.ItemData GetSlotOne(Inventory inventory)
        {
            if (inventory == null) return null;
            // Row 0, column 0 = top-left = slot 1
            return inventory.GetItemAt(0, 0);
        }

        private static void Say(Humanoid humanoid, string text)
        {
            if (humanoid == null || string.IsNullOrEmpty(text)) return;
            humanoid.Message(MessageHud.MessageType.Center, text);
        }
    }
}
