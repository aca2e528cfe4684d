// Stand-in for the game's own classes (global namespace, as src/ calls them): items, inventories,
// the player, the container and the inventory window, with only the members that src/ and the start
// call. The flags behind IsVisible, HasFocus, IsActive, WaitForStack, IsOwner and IsTeleporting are
// plain values that the start sets. The game's Console sits here, so terminal output names
// System.Console in full.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public int m_stack;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();

        public bool IsSameType(ItemData? other) => other != null && other.m_shared.m_name == m_shared.m_name;

        public float GetWeight(int units) => m_shared.m_weight * units;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon;

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public float m_weight;
            public ItemType m_itemType;
        }

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            Shield,
            Tool,
            Utility,
            Misc,
            Trinket
        }
    }
}

public class Inventory
{
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;
    private readonly List<ItemDrop.ItemData> _items = new();

    public Inventory(string name, int width, int height)
    {
        _name = name;
        _width = width;
        _height = height;
    }

    public string GetName() => _name;

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    public ItemDrop.ItemData? GetItemAt(int x, int y) =>
        _items.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public float GetTotalWeight() => _items.Sum(item => item.GetWeight(item.m_stack));

    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);

    // Puts a stack into a slot, as the game's load of a saved inventory does.
    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        _items.Add(item);
    }

    // Up to amount units leave from for slot (x, y): onto a stack of the same type there, up to its
    // max stack size, or as a new stack in an empty slot; none onto another item.
    public void MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData? target = GetItemAt(x, y);
        if (target != null && !target.IsSameType(item))
        {
            return;
        }

        int room = (target ?? item).m_shared.m_maxStackSize - (target?.m_stack ?? 0);
        int units = Math.Min(Math.Min(amount, item.m_stack), room);
        if (units <= 0)
        {
            return;
        }

        if (target == null)
        {
            target = new ItemDrop.ItemData { m_shared = item.m_shared };
            AddItem(target, x, y);
        }

        target.m_stack += units;
        item.m_stack -= units;
        if (item.m_stack <= 0)
        {
            from._items.Remove(item);
        }
    }
}

public class Container
{
    private readonly Inventory _inventory;

    public Container(Inventory inventory) => _inventory = inventory;

    public bool Owned { get; set; } = true;

    public Inventory GetInventory() => _inventory;

    public bool IsOwner() => Owned;
}

public class Player
{
    public static Player? m_localPlayer;

    private readonly Inventory _inventory;
    private readonly float _maxCarryWeight;

    public Player(Inventory inventory, float maxCarryWeight)
    {
        _inventory = inventory;
        _maxCarryWeight = maxCarryWeight;
    }

    public bool Teleporting { get; set; }

    public Inventory GetInventory() => _inventory;

    public float GetMaxCarryWeight() => _maxCarryWeight;

    public bool IsTeleporting() => Teleporting;

    public void Message(MessageHud.MessageType type, string text) =>
        System.Console.WriteLine($"[{type} message] {text}");
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public static bool StackPending;

    public Container? m_currentContainer;
    public InventoryGrid m_playerGrid = new();
    public InventoryGrid ContainerGrid = new();
    public SplitDialog m_splitDialog = new();
    public EffectList m_moveItemEffects = new();
    public GameObject? m_dragGo;
    public ItemDrop.ItemData? m_dragItem;
    public Inventory? m_dragInventory;
    public int m_dragAmount;

    public static bool WaitForStack() => StackPending;

    public class SplitDialog
    {
        public bool IsActive { get; set; }
    }
}

public class InventoryGrid
{
    public List<InventoryElement> m_elements = new();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier>? m_onSelected;

    public enum Modifier
    {
        Select,
        Split,
        Move
    }
}

public class InventoryElement
{
    private readonly RectTransform _rect;

    public InventoryElement(Vector2i position, RectTransform rect)
    {
        Position = position;
        _rect = rect;
    }

    public Vector2i Position { get; }

    public RectTransform GetElementRectTransform() => _rect;
}

public class EffectList
{
    // The move sound and particles; nothing here plays them.
    public void Create(Vector3 position, Quaternion rotation, Transform? parent, float scale)
    {
    }
}

public static class Console
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public class Chat
{
    public static Chat? instance;

    public bool Focused { get; set; }

    public bool HasFocus() => Focused;
}

public static class ZInput
{
    public static Vector3 pointerPosition;
}
