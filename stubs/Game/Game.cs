/*
 * Stand-in for the game's own classes (global namespace), written from what src/ and the host's
 * example call: item drops and their item data, an inventory grid, characters that show messages
 * and use items, and traders with their trade lists. The methods that the plug-in patches are kept
 * from being inlined so that the patches always take hold.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>An item that does not yet know the prefab it drops as takes its own GameObject.</summary>
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = gameObject;
        }
    }

    /// <summary>An instantiated drop carries its own copy of the item data.</summary>
    internal override Component Clone()
    {
        ItemDrop copy = (ItemDrop)base.Clone();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            TwoHandedWeapon,
            Shoulder,
            Staff
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public float m_timedBlockBonus;

            public SharedData Clone()
            {
                return (SharedData)MemberwiseClone();
            }
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        Crossbows,
        ElementalMagic,
        BloodMagic,
        Sledges,
        TwoHandAxes,
        Fists
    }
}

/// <summary>A grid of slots, filled row by row from the top-left slot (0,0).</summary>
public class Inventory
{
    private readonly ItemDrop.ItemData[,] slots;

    public Inventory(int width, int height)
    {
        slots = new ItemDrop.ItemData[width, height];
    }

    /// <summary>Puts the item in the first free slot; false when the grid is full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < slots.GetLength(1); y++)
        {
            for (int x = 0; x < slots.GetLength(0); x++)
            {
                if (slots[x, y] == null)
                {
                    slots[x, y] = item;
                    return true;
                }
            }
        }
        return false;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return slots[x, y];
    }

    /// <summary>Lowers the item's stack and takes it out of its slot when none is left.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        for (int y = 0; y < slots.GetLength(1); y++)
        {
            for (int x = 0; x < slots.GetLength(0); x++)
            {
                if (slots[x, y] != item) continue;
                item.m_stack -= amount;
                if (item.m_stack <= 0) slots[x, y] = null;
                return true;
            }
        }
        return false;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + " message] " + msg);
    }
}

public class Humanoid : Character
{
    /// <summary>The game's own use of an item, which here shows a message naming it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        Message(MessageHud.MessageType.Center, "Used " + item.m_shared.m_name);
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>A new list of the trade entries that need no global key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey)) available.Add(item);
        }
        return available;
    }

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }
}
