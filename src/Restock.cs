/*
 * Defines how the item to restock is picked, and a BepInEx plugin that binds its settings in
 * Awake. The plugin publishes itself and its logger through static properties, so the static
 * Restocker can read the hotkey, selection mode, deselect flag and message texts. Each frame's
 * Update is handed to Restocker, which does all restock work.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Restock;

/// <summary>
/// How the item to restock is picked.
/// </summary>
internal enum SelectionMode
{
    /// <summary>Only the item selected with a plain left click counts.</summary>
    Click,

    /// <summary>Only the item under the mouse cursor counts, no click needed.</summary>
    Hover,

    /// <summary>Hover wins, otherwise the item selected with a click counts.</summary>
    Both
}

/// <summary>
/// The three constants below feed this attribute, and the version also appears in the load log
/// line.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
internal class Restock : BaseUnityPlugin
{
    public const string PluginGUID = "solrorio.Restock";
    public const string PluginName = "Restock";
    public const string PluginVersion = "0.1.0";

    /// <summary>
    /// Appended to every message description: Restocker shows a message only when its text is
    /// non-empty, so an empty value silences it.
    /// </summary>
    private const string MessageHint = " Leave it empty to disable the message.";

    internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Set in Awake; Restocker's message lookup returns empty text and its selection lookup falls
    /// back to Click mode while this is null.
    /// </summary>
    internal static Restock Instance { get; private set; } = null!;

    internal ConfigEntry<KeyboardShortcut> Hotkey { get; private set; } = null!;
    internal ConfigEntry<string> MessageNothingSelected { get; private set; } = null!;
    internal ConfigEntry<string> MessageNoMatchingItems { get; private set; } = null!;
    internal ConfigEntry<string> MessageNoSpace { get; private set; } = null!;
    internal ConfigEntry<string> MessageTooHeavy { get; private set; } = null!;
    /// <summary>
    /// Restocker drops the selection after every result except NothingSelected and a cancelled
    /// attempt, so those two keep the clicked item.
    /// </summary>
    internal ConfigEntry<bool> DeselectAfterRestock { get; private set; } = null!;
    internal ConfigEntry<SelectionMode> ItemSelectionMode { get; private set; } = null!;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        Hotkey = Config.Bind("Input", "Hotkey",
            new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
            "Key combination pressed while a container is open to pull the items " +
            "matching the selected one into the player inventory. The main key is written " +
            "first and the modifiers after it: R + LeftShift is the combination Shift + R. " +
            "A single key (B) works too, and None disables the hotkey.");

        DeselectAfterRestock = Config.Bind("Behaviour", "DeselectAfterRestock", true,
            "Put the selection down when the restock key is pressed, whatever the outcome: " +
            "the item stays where it was and the next press needs a new selection. " +
            "Set it to false to keep the selection and press the key again right away.");

        // In Hover and Both, the container grid is checked for a hovered item before the player
        // grid.
        ItemSelectionMode = Config.Bind("Behaviour", "SelectionMode", SelectionMode.Both,
            "How the item to restock is picked. " +
            "Click: the item selected with a plain left click. " +
            "Hover: the item under the mouse cursor when the key is pressed, no click needed. " +
            "Both: the hovered item when there is one, otherwise the clicked one.");

        MessageNothingSelected = Config.Bind("Messages", "NothingSelected",
            "Restock: select an item first",
            "Shown when the hotkey is pressed without a hovered or selected item." + MessageHint);

        MessageNoMatchingItems = Config.Bind("Messages", "NoMatchingItems",
            "Restock: no matching items in the container",
            "Shown when the container holds no item identical to the selected one." + MessageHint);

        MessageNoSpace = Config.Bind("Messages", "NoSpace",
            "Restock: not enough room in your inventory",
            "Shown when the transfer stops because your inventory has no room left." + MessageHint);

        MessageTooHeavy = Config.Bind("Messages", "TooHeavy",
            "Restock: that would make you overburdened",
            "Shown when the transfer stops because it would exceed your maximum " +
            "carry weight." + MessageHint);

        Log.LogInfo($"Restock {PluginVersion} loaded (hotkey: {Hotkey.Value.Serialize()})");
    }

    /// <summary>
    /// IsDown is true only on the frame the main key goes down with its modifiers held, so holding
    /// the keys restocks once per press.
    /// </summary>
    internal bool IsHotkeyPressed() => Hotkey.Value.IsDown();

    /// <summary>
    /// Restocker tracks the open inventory window and container itself, so this only needs to run
    /// every frame.
    /// </summary>
    private void Update() => Restocker.Update();
}
