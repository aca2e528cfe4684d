using System;
using System.Collections.Generic;
using UnityEngine;

namespace Restock;

/// <summary>
/// Restock from an open container to the local player inventory.
/// </summary>
internal static class Restocker
{
    /// <summary>
    /// Outcome of one key press; Moved and Cancelled show no message.
    /// </summary>
    private enum Result
    {
        Moved,
        NothingSelected,
        NoMatchingItems,
        NoSpace,
        TooHeavy,
        Cancelled
    }

    private static InventoryGui? _boundGui;
    private static Container? _boundContainer;
    private static ItemDrop.ItemData? _selected;

    internal static void Update()
    {
        InventoryGui? gui = InventoryGui.instance;
        if (gui == null)
        {
            ResetState();
            return;
        }

        if (_boundGui != gui)
        {
            Rebind(gui);
        }

        Container? container = gui.m_currentContainer;
        // Compared by reference, since Unity's == treats a destroyed container as null; any change
        // of container forgets the clicked item.
        if (!ReferenceEquals(_boundContainer, container))
        {
            _boundContainer = container;
            _selected = null;
        }

        if (container == null)
        {
            return;
        }

        // Skip while a stack move is pending or the split dialog is open, so the restock does not
        // run alongside the game's own item move.
        if (InventoryGui.WaitForStack() ||
            (gui.m_splitDialog != null && gui.m_splitDialog.IsActive))
        {
            return;
        }

        // Keys typed into the console, a text field or chat must not trigger a restock.
        if (Console.IsVisible() || TextInput.IsVisible() ||
            (Chat.instance != null && Chat.instance.HasFocus()))
        {
            return;
        }

        if (!Restock.Instance.IsHotkeyPressed())
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting())
        {
            return;
        }

        try
        {
            Result result = RestockFromContainer(gui, player, container);
            switch (result)
            {
                case Result.Moved:
                    break;
                case Result.Cancelled:
                    break;
                default:
                    string message = Message(result);
                    if (!string.IsNullOrEmpty(message))
                    {
                        player.Message(MessageHud.MessageType.Center, message);
                    }
                    break;
            }

            // Cancelled and NothingSelected keep the selection; every other result drops it when
            // DeselectAfterRestock is on.
            if (result != Result.Cancelled && result != Result.NothingSelected &&
                Restock.Instance != null && Restock.Instance.DeselectAfterRestock.Value)
            {
                DropSelection(gui);
            }
        }
        catch (Exception e)
        {
            Restock.Log.LogError($"Restock failed: {e}");
        }
    }

    private static Result RestockFromContainer(InventoryGui gui, Player player,
        Container container)
    {
        // The resolved item is stored back, so in Hover or Both mode a hovered item becomes the
        // remembered selection until it is dropped or the container changes.
        _selected = ResolveSelection(gui, player, container);
        if (_selected == null)
        {
            return Result.NothingSelected;
        }

        // Only the owning client may change the container; a cancel shows no message and keeps the
        // selection.
        if (!container.IsOwner())
        {
            Restock.Log.LogWarning("Restock: container is not owned by this player, cancelled");
            return Result.Cancelled;
        }

        Inventory playerInventory = player.GetInventory();
        Inventory containerInventory = container.GetInventory();
        if (playerInventory == null || containerInventory == null)
        {
            return Result.Cancelled;
        }

        // Snapshot of the matching stacks in the container's own order; empty stacks are skipped
        // so they never count as sources.
        List<ItemDrop.ItemData> containerItems = containerInventory.GetAllItems()
            .FindAll(item => item != null && item.m_stack > 0 && item.IsSameType(_selected));
        if (containerItems.Count == 0)
        {
            return Result.NoMatchingItems;
        }

        int movedUnits = 0;
        int nextItem = 0;
        // Set when the carry weight is reached; it ends both the stack top-up and the free-slot
        // phase.
        bool capped = false;

        // Iterates a copy because each move can add or change entries in the player inventory
        // while the loop runs.
        foreach (ItemDrop.ItemData destination in
                 new List<ItemDrop.ItemData>(playerInventory.GetAllItems()))
        {
            if (capped)
            {
                break;
            }

            if (nextItem >= containerItems.Count)
            {
                break;
            }

            if (!destination.IsSameType(_selected))
            {
                continue;
            }

            while (nextItem < containerItems.Count &&
                   destination.m_stack < destination.m_shared.m_maxStackSize)
            {
                ItemDrop.ItemData source = containerItems[nextItem];
                int allowed = AllowedUnits(player, playerInventory, source);
                if (allowed <= 0)
                {
                    capped = true;
                    break;
                }

                // The smallest of the room left in the stack, the units in the source and the
                // weight allowance: max stack 50, stack 30, source 40, allowance 100 gives 20.
                int amount = Math.Min(Math.Min(
                    destination.m_shared.m_maxStackSize - destination.m_stack,
                    source.m_stack), allowed);

                // MoveItemToThis can move less than asked, so count what actually left
                // the source instead of assuming the whole amount moved.
                int moved = Transfer(playerInventory, containerInventory, source, amount,
                    destination.m_gridPos);
                // Nothing moved into this stack, so leave it and try the next matching stack with
                // the same source.
                if (moved <= 0)
                {
                    break;
                }

                movedUnits += moved;
                // A source is passed over only when it is empty, so a partly drained source keeps
                // feeding the next matching stack or a free slot.
                if (source.m_stack <= 0)
                {
                    nextItem++;
                }
            }
        }

        // Whatever is left over the matching stacks goes into a free slot of its own.
        while (nextItem < containerItems.Count && !capped)
        {
            // Searched again on each pass, since the previous move may have filled the slot found
            // before.
            Vector2i slot = FindFreeSlot(playerInventory, _selected);
            if (slot.x < 0)
            {
                break;
            }

            ItemDrop.ItemData source = containerItems[nextItem];
            int allowed = AllowedUnits(player, playerInventory, source);
            if (allowed <= 0)
            {
                capped = true;
                break;
            }

            int amount = Math.Min(Math.Min(source.m_shared.m_maxStackSize, source.m_stack),
                allowed);
            int moved = Transfer(playerInventory, containerInventory, source, amount, slot);
            if (moved <= 0)
            {
                break;
            }

            movedUnits += moved;
            if (source.m_stack <= 0)
            {
                nextItem++;
            }
        }

        // A weight cap hit after some units moved still counts as Moved and shows no message; only
        // an empty transfer reports why it stopped.
        if (movedUnits <= 0)
        {
            return capped ? Result.TooHeavy : Result.NoSpace;
        }

        ReleaseStaleDrag(gui);

        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f);

        Restock.Log.LogInfo(
            $"Restocked {movedUnits} x {_selected.m_shared.m_name} " +
            $"from '{containerInventory.GetName()}'");
        return Result.Moved;
    }

    /// <summary>
    /// Picks the item to restock on under the configured selection style. The item selected
    /// with a click is remembered until the container or the inventory window changes;
    /// the hovered item is read at the moment the key is pressed, and it wins in the
    /// "Both" mode.
    /// </summary>
    private static ItemDrop.ItemData? ResolveSelection(InventoryGui gui, Player player,
        Container container)
    {
        Restock? settings = Restock.Instance;
        // Without a loaded plugin instance the mode falls back to Click.
        SelectionMode mode = settings == null
            ? SelectionMode.Click
            : settings.ItemSelectionMode.Value;

        if (mode == SelectionMode.Click)
        {
            return _selected;
        }

        ItemDrop.ItemData? hovered =
            FindHoveredItem(gui.ContainerGrid, container.GetInventory());
        hovered ??= FindHoveredItem(gui.m_playerGrid, player.GetInventory());
        if (hovered != null)
        {
            return hovered;
        }

        return mode == SelectionMode.Hover ? null : _selected;
    }

    private static ItemDrop.ItemData? FindHoveredItem(InventoryGrid grid, Inventory? inventory)
    {
        if (grid == null || inventory == null)
        {
            return null;
        }

        foreach (InventoryElement element in grid.m_elements)
        {
            if (element == null)
            {
                continue;
            }

            RectTransform rect = element.GetElementRectTransform();
            Vector2 localPoint = rect.InverseTransformPoint(ZInput.pointerPosition);
            if (!rect.rect.Contains(localPoint))
            {
                continue;
            }

            // The first element under the pointer decides; an empty slot there yields null and the
            // search of this grid ends.
            Vector2i pos = element.Position;
            return inventory.GetItemAt(pos.x, pos.y);
        }

        return null;
    }

    /// <summary>
    /// How many units of <paramref name="item"/> move without exceeding the maximum
    /// carry weight, based on the weight of a single unit.
    /// </summary>
    private static int AllowedUnits(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        float unitWeight = item.GetWeight(1);
        // Weightless items are never capped by weight.
        if (unitWeight <= 0f)
        {
            return int.MaxValue;
        }

        float maxWeight = player.GetMaxCarryWeight();
        float free = maxWeight - inventory.GetTotalWeight();
        if (free <= 0f)
        {
            return 0;
        }

        // For example, max 300, carried 291 and unit weight 2 give 4.5, truncated to 4 units (299
        // in total).
        double allowed = free / unitWeight;
        if (allowed >= int.MaxValue)
        {
            return int.MaxValue;
        }

        int units = (int)allowed;

        // Floating point between the two sums can overshoot at the exact boundary.
        while (units > 0 && inventory.GetTotalWeight() + unitWeight * units > maxWeight)
        {
            units--;
        }

        return units;
    }

    /// <summary>
    /// Moves one chunk and reports how many units actually left the source, since the
    /// move can end up smaller than asked.
    /// </summary>
    private static int Transfer(Inventory to, Inventory from, ItemDrop.ItemData source,
        int amount, Vector2i pos)
    {
        if (amount <= 0)
        {
            return 0;
        }

        int before = source.m_stack;
        to.MoveItemToThis(from, source, amount, pos.x, pos.y);
        // Clamped at zero so the count never goes negative.
        return Math.Max(0, before - source.m_stack);
    }

    /// <summary>
    /// First empty spot for <paramref name="selected"/>: weapons, tools and similar
    /// items are searched from the first row, everything else from the last row.
    /// </summary>
    private static Vector2i FindFreeSlot(Inventory inventory, ItemDrop.ItemData selected)
    {
        bool preferTop = selected.IsWeapon() ||
                         selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                         selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                         selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                         selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc ||
                         selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;

        // Index of the last row: with 4 rows the top-first order is 0,1,2,3 and the bottom-first
        // order is 3,2,1,0.
        int lastRow = inventory.GetHeight() - 1;
        for (int rowIndex = 0; rowIndex <= lastRow; rowIndex++)
        {
            int y = preferTop ? rowIndex : lastRow - rowIndex;
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                if (inventory.GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }

        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Puts the selection down after a key press so the next press needs a fresh pick of
    /// the item. Clears the remembered item and any leftover drag marker.
    /// </summary>
    private static void DropSelection(InventoryGui gui)
    {
        _selected = null;
        ClearDrag(gui);
    }

    private static void ClearDrag(InventoryGui gui)
    {
        if (gui.m_dragGo != null)
        {
            UnityEngine.Object.Destroy(gui.m_dragGo);
            gui.m_dragGo = null;
        }

        gui.m_dragItem = null;
        gui.m_dragInventory = null;
        gui.m_dragAmount = 0;
    }

    /// <summary>
    /// Clears an existing drag whose item is no longer in its inventory, so a later
    /// drag end cannot try to move the stale pick.
    /// </summary>
    private static void ReleaseStaleDrag(InventoryGui gui)
    {
        ItemDrop.ItemData? drag = gui.m_dragItem;
        if (drag == null || gui.m_dragInventory == null)
        {
            return;
        }

        if (gui.m_dragInventory.ContainsItem(drag))
        {
            return;
        }

        ClearDrag(gui);
    }

    private static void Rebind(InventoryGui gui)
    {
        if (_boundGui != null && _boundGui != gui)
        {
            Unhook(_boundGui);
        }

        _boundGui = gui;
        _selected = null;
        Hook(gui);
    }

    private static void Hook(InventoryGui gui)
    {
        if (gui.m_playerGrid != null)
        {
            // Removing before adding keeps a grid from holding the handler twice when it is hooked
            // again.
            gui.m_playerGrid.m_onSelected -= OnItemSelected;
            gui.m_playerGrid.m_onSelected += OnItemSelected;
        }

        if (gui.ContainerGrid != null)
        {
            gui.ContainerGrid.m_onSelected -= OnItemSelected;
            gui.ContainerGrid.m_onSelected += OnItemSelected;
        }
    }

    private static void Unhook(InventoryGui gui)
    {
        if (gui.m_playerGrid != null)
        {
            gui.m_playerGrid.m_onSelected -= OnItemSelected;
        }

        if (gui.ContainerGrid != null)
        {
            gui.ContainerGrid.m_onSelected -= OnItemSelected;
        }
    }

    private static void ResetState()
    {
        if (_boundGui != null)
        {
            Unhook(_boundGui);
        }

        _boundGui = null;
        _boundContainer = null;
        _selected = null;
    }

    // Only a plain left click selects the item to restock.
    private static void OnItemSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
        InventoryGrid.Modifier modifier)
    {
        if (modifier != InventoryGrid.Modifier.Select)
        {
            return;
        }

        // Taken from either grid, so an item in the player inventory can also pick what to pull.
        _selected = item;
    }

    /// <summary>
    /// Text for a Result, read from the config when needed. Empty when the plugin is not
    /// loaded or the message is disabled.
    /// </summary>
    private static string Message(Result result)
    {
        Restock? settings = Restock.Instance;
        if (settings == null)
        {
            return string.Empty;
        }

        return result switch
        {
            Result.NothingSelected => settings.MessageNothingSelected.Value,
            Result.NoMatchingItems => settings.MessageNoMatchingItems.Value,
            Result.NoSpace => settings.MessageNoSpace.Value,
            Result.TooHeavy => settings.MessageTooHeavy.Value,
            _ => string.Empty
        };
    }
}
