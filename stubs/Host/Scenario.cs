// Stand-in for the loader and the game: loads the plugin from Restock.dll as the loader does, then
// plays a scenario a line at a time as the game would, running one frame of the plugin after each
// line. It holds no restock logic of its own.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host;

public static class Scenario
{
    // Each slot is a square on screen; the container grid sits below the player's.
    private const float SlotSize = 100f;
    private const float ContainerTop = 1000f;
    // Where the pointer rests when it is off both grids.
    private static readonly Vector3 Away = new(-SlotSize, -SlotSize, 0f);

    public static void Run(TextReader input)
    {
        ResetGame();
        // Like the loader: the class marked BepInPlugin, added to a GameObject so that Awake runs.
        Type pluginType = Assembly.Load("Restock").GetTypes()
            .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        Component plugin = new GameObject().AddComponent(pluginType);
        // Unity calls Update by itself on every frame of an enabled component; here Update runs
        // only when this host invokes it by reflection, so the plugin sees exactly the frames the
        // scenario plays.
        MethodInfo update = pluginType.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)!;

        var gui = new InventoryGui();
        InventoryGui.instance = gui;
        SetPlayer(gui, 8, 4, 300f);

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#'))
            {
                continue;
            }

            System.Console.WriteLine($"> {line.Trim()}");
            try
            {
                Play(gui, words, () => update.Invoke(plugin, null));
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                System.Console.WriteLine($"Skipped: {e.Message}");
            }

            // The game keeps running frames; this one has every key up.
            update.Invoke(plugin, null);
            if (words[0] == "press")
            {
                Print("player", Player.m_localPlayer!.GetInventory());
                Print("container", gui.m_currentContainer?.GetInventory());
            }
        }
    }

    private static void Play(InventoryGui gui, string[] words, Action frame)
    {
        switch (words[0])
        {
            case "player":
                SetPlayer(gui, Int(words[1]), Int(words[2]), float.Parse(words[3], CultureInfo.InvariantCulture));
                break;
            case "container":
                gui.m_currentContainer = new Container(new Inventory(words[1], Int(words[2]), Int(words[3])));
                Layout(gui.ContainerGrid, gui.m_currentContainer.GetInventory(), ContainerTop);
                break;
            case "item":
                var item = new ItemDrop.ItemData { m_stack = Int(words[3]) };
                item.m_shared.m_name = words[2];
                item.m_shared.m_maxStackSize = Int(words[4]);
                item.m_shared.m_weight = float.Parse(words[5], CultureInfo.InvariantCulture);
                item.m_shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(words[6]);
                Side(gui, words[1]).AddItem(item, Int(words[7]), Int(words[8]));
                break;
            case "click":
                InventoryGrid grid = words[1] == "player" ? gui.m_playerGrid : gui.ContainerGrid;
                ItemDrop.ItemData? clicked = Side(gui, words[1]).GetItemAt(Int(words[2]), Int(words[3]));
                var modifier = words.Length > 4
                    ? Enum.Parse<InventoryGrid.Modifier>(words[4])
                    : InventoryGrid.Modifier.Select;
                if (clicked != null)
                {
                    grid.m_onSelected?.Invoke(grid, clicked, clicked.m_gridPos, modifier);
                }
                break;
            case "hover":
                float top = words[1] == "player" ? 0f : ContainerTop;
                ZInput.pointerPosition = words[1] == "none"
                    ? Away
                    : new Vector3((Int(words[2]) + 0.5f) * SlotSize, top + (Int(words[3]) + 0.5f) * SlotSize, 0f);
                break;
            case "press":
                KeyCode[] keys = words.Skip(1).Select(Enum.Parse<KeyCode>).ToArray();
                // Only the first listed key goes down this frame and the rest count as held from
                // before, whereas Unity reports a key as down in the frame it is pressed for every
                // key pressed together.
                Input.Down.Add(keys[0]);
                Input.Held.UnionWith(keys);
                frame();
                Input.Down.Clear();
                Input.Held.Clear();
                break;
            case "set":
                Set(gui, words[1], words[2] == "on");
                break;
            case "close":
                gui.m_currentContainer = null;
                gui.ContainerGrid.m_elements.Clear();
                break;
            default:
                throw new ArgumentException($"unknown action '{words[0]}'");
        }
    }

    private static void Set(InventoryGui gui, string flag, bool on)
    {
        switch (flag)
        {
            case "chat":
                Chat.instance!.Focused = on;
                break;
            case "console":
                Console.Visible = on;
                break;
            case "textinput":
                TextInput.Visible = on;
                break;
            case "split":
                gui.m_splitDialog.IsActive = on;
                break;
            case "stackwait":
                InventoryGui.StackPending = on;
                break;
            case "teleporting":
                Player.m_localPlayer!.Teleporting = on;
                break;
            case "owner":
                OpenContainer(gui).Owned = on;
                break;
            default:
                throw new ArgumentException($"unknown setting '{flag}'");
        }
    }

    private static void ResetGame()
    {
        Console.Visible = false;
        TextInput.Visible = false;
        InventoryGui.StackPending = false;
        Chat.instance = new Chat();
        ZInput.pointerPosition = Away;
        Input.Down.Clear();
        Input.Held.Clear();
    }

    private static void SetPlayer(InventoryGui gui, int width, int height, float maxCarryWeight)
    {
        Player.m_localPlayer = new Player(new Inventory("Inventory", width, height), maxCarryWeight);
        Layout(gui.m_playerGrid, Player.m_localPlayer.GetInventory(), 0f);
    }

    // One element a slot, each on its own screen square, so that hovering finds it.
    private static void Layout(InventoryGrid grid, Inventory inventory, float top)
    {
        grid.m_elements = Enumerable.Range(0, inventory.GetHeight())
            .SelectMany(y => Enumerable.Range(0, inventory.GetWidth()).Select(x => new InventoryElement(
                new Vector2i(x, y),
                new RectTransform
                {
                    position = new Vector3(x * SlotSize, top + y * SlotSize, 0f),
                    rect = new Rect(0f, 0f, SlotSize, SlotSize)
                })))
            .ToList();
    }

    private static Inventory Side(InventoryGui gui, string side) =>
        side == "player" ? Player.m_localPlayer!.GetInventory() : OpenContainer(gui).GetInventory();

    private static Container OpenContainer(InventoryGui gui) =>
        gui.m_currentContainer ?? throw new ArgumentException("no container is open");

    private static void Print(string side, Inventory? inventory)
    {
        if (inventory == null)
        {
            return;
        }

        foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                     .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
        {
            System.Console.WriteLine($"{side} {item.m_shared.m_name} {item.m_stack} at {item.m_gridPos.x},{item.m_gridPos.y}");
        }
    }

    private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);
}
