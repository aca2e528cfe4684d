/*
 * Tests for the Restock plugin that run it end to end. Each test writes the settings it needs into
 * a cfg file in a fresh temporary folder, captures console output and feeds a scenario script to
 * Host.Scenario.Run. The assertions then read the captured text: centre messages through Messages,
 * the stacks listed after the last press through Stacks, and the plugin's log lines directly.
 * HookedReader lets a test change game state as each line is read, before the host plays it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The plugin, the game's singletons and the working folder are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Restock.Tests;

// Each test plays a scenario through the start: the plugin loaded by the loader's part, then
// actions with a frame of the plugin's Update after each.
public class RestockTests
{
    /// <summary>
    /// A 5 by 2 container with 10 Wood at 0,0; item lines read side, name, stack, max stack, unit
    /// weight, item type, x and y.
    /// </summary>
    private const string Chest = "container Chest 5 2\nitem container Wood 10 50 1 Material 0 0\n";
    /// <summary>
    /// R with LeftShift held, which matches the default hotkey checked in the first test.
    /// </summary>
    private const string Press = "press R LeftShift\n";
    private const string NothingSelected = "Restock: select an item first";

    [Fact]
    public void LoadsWithDefaultsThatTheCfgFileReplaces()
    {
        // An empty cfg leaves every setting at its default.
        Assert.Contains("[Info: Restock] Restock 0.1.0 loaded (hotkey: R + LeftShift)", Run(""));
        Assert.True(Restock.Instance.DeselectAfterRestock.Value);
        Assert.Equal(SelectionMode.Both, Restock.Instance.ItemSelectionMode.Value);
        Assert.Equal(NothingSelected, Restock.Instance.MessageNothingSelected.Value);

        // A key with nothing after the equals sign gives an empty string, which the message tests
        // rely on to silence a message.
        string output = Run("", "[Input]\nHotkey = B + LeftControl\n[Behaviour]\n" +
            "DeselectAfterRestock = false\nSelectionMode = Hover\n[Messages]\nNoSpace =\n");
        Assert.Contains("(hotkey: B + LeftControl)", output);
        Assert.False(Restock.Instance.DeselectAfterRestock.Value);
        Assert.Equal(SelectionMode.Hover, Restock.Instance.ItemSelectionMode.Value);
        Assert.Equal("", Restock.Instance.MessageNoSpace.Value);
    }

    [Fact]
    public void RestocksClickedItemIntoMatchingStacksThenFreeSlots()
    {
        // The second source tops up both player stacks (10 and 5), and its last 25 take a free slot.
        string output = Run("item player Wood 30 50 1 Material 0 3\nitem player Wood 45 50 1 Material 5 3\n" +
            Chest + "item container Stone 20 50 1 Material 1 0\nitem container Wood 40 50 1 Material 2 0\n" +
            "click player 0 3\n" + Press);
        // 10 from the first Wood source plus 40 from the second; the container keeps only its
        // Stone.
        Assert.Contains("[Info: Restock] Restocked 50 x Wood from 'Chest'", output);
        Assert.Equal(new[]
        {
            "player Wood 50 at 0,3", "player Wood 25 at 1,3", "player Wood 50 at 5,3",
            "container Stone 20 at 1,0"
        }, Stacks(output));
    }

    [Fact]
    public void HoverPicksTheItemAndBothFallsBackOnTheClick()
    {
        const string stone = "item container Stone 10 50 1 Material 1 0\n";
        // In Hover mode the click on Wood picks nothing, so the first press only shows a message;
        // hovering Stone then picks it.
        string hover = Run(Chest + stone + "click container 0 0\n" + Press +
            "hover container 1 0\n" + Press, "[Behaviour]\nSelectionMode = Hover\n");
        Assert.Equal(new[] { NothingSelected }, Messages(hover));
        Assert.Contains("Restocked 10 x Stone", hover);

        // In Both mode the hovered Stone wins over the clicked Wood, and with the pointer away the
        // earlier click on Wood is used.
        string both = Run(Chest + stone + "click container 0 0\nhover container 1 0\n" + Press +
            "click container 0 0\nhover none\n" + Press);
        Assert.Matches("Restocked 10 x Stone(.|\n)*Restocked 10 x Wood", both);
    }

    [Fact]
    public void StopsAtTheCarryWeightButNeverForWeightlessItems()
    {
        // Carrying 291 of 300, a unit of 2 lets 4 units in; the cap after a move shows no message.
        string output = Run("item player Stone 291 300 1 Material 0 0\n" +
            "container Chest 5 2\nitem container Wood 10 50 2 Material 0 0\n" +
            "item container Feather 100 50 0 Material 1 0\nclick container 0 0\n" + Press +
            "click container 1 0\n" + Press);
        Assert.Contains("Restocked 4 x Wood", output);
        Assert.Contains("Restocked 100 x Feather", output);
        Assert.Empty(Messages(output));
    }

    [Fact]
    public void ShowsWhyNothingMovedUnlessTheMessageIsEmpty()
    {
        // Player is 2 by 1 with a cap of 10. The first press has no pick; the Stone has no match
        // in the Chest; 10 Stone of weight 1 fill the cap; the Twig fills the last slot.
        string output = Run("player 2 1 10\n" + Chest + Press +
            "item player Stone 10 50 1 Material 0 0\nclick player 0 0\n" + Press +
            "click container 0 0\n" + Press +
            "item player Twig 1 50 0 Material 1 0\nclick container 0 0\n" + Press);
        // In the last press both room and weight block the Wood, and the expected message is the
        // one about room.
        Assert.Equal(new[]
        {
            NothingSelected, "Restock: no matching items in the container",
            "Restock: that would make you overburdened", "Restock: not enough room in your inventory"
        }, Messages(output));

        // An empty NothingSelected text shows no centre message at all.
        Assert.Empty(Messages(Run(Chest + Press, "[Messages]\nNothingSelected =\n")));
    }

    [Fact]
    public void DeselectAfterRestockDecidesWhetherASecondPressNeedsANewPick()
    {
        // The first press moves the 10 Wood; 5 more Wood are then added at the freed slot 0,0
        // before a second press.
        const string scenario = Chest + "click container 0 0\n" + Press +
            "item container Wood 5 50 1 Material 0 0\n" + Press;
        // With the default DeselectAfterRestock the pick is gone after the first restock.
        Assert.Equal(new[] { NothingSelected }, Messages(Run(scenario)));

        string kept = Run(scenario, "[Behaviour]\nDeselectAfterRestock = false\n");
        Assert.Contains("Restocked 5 x Wood", kept);
        Assert.Empty(Messages(kept));
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("textinput")]
    [InlineData("split")]
    [InlineData("stackwait")]
    [InlineData("teleporting")]
    public void KeyDoesNothingWhileTheGameHasTheFocusOrIsBusy(string state)
    {
        // The selection survives, so the press after the state ends restocks.
        string output = Run(Chest + $"click container 0 0\nset {state} on\n" + Press + $"set {state} off\n" + Press);
        Assert.Matches($"> set {state} off(.|\n)*Restocked", output);
        Assert.DoesNotMatch("Restocked(.|\n)*Restocked", output);
    }

    [Fact]
    public void ContainerNotOwnedCancelsWithAWarningAndKeepsTheSelection()
    {
        // An unowned container gives only a log warning and no centre message, and the pick still
        // works once ownership returns.
        string output = Run(Chest + "click container 0 0\nset owner off\n" + Press + "set owner on\n" + Press);
        Assert.Matches("container is not owned by this player, cancelled(.|\n)*> set owner on(.|\n)*Restocked", output);
        Assert.Empty(Messages(output));
    }

    [Fact]
    public void HotkeySettingChangesTheKey()
    {
        // With the hotkey set to B, the R + LeftShift press must do nothing, and only press B
        // restocks.
        string output = Run(Chest + "click container 0 0\n" + Press + "press B\n", "[Input]\nHotkey = B\n");
        Assert.Matches("> press B(.|\n)*Restocked", output);
        Assert.DoesNotMatch("Restocked(.|\n)*> press B", output);

        // A hotkey of None never restocks.
        Assert.DoesNotContain("Restocked", Run(Chest + "click container 0 0\n" + Press, "[Input]\nHotkey = None\n"));
    }

    [Fact]
    public void FreeSlotsFillFromTheLastRowForMaterialsAndTheFirstForToolsAndWeapons()
    {
        // The player is 3 by 2, so the Material Wood lands in the last row at 0,1, while the Tool
        // and the weapon take the first row in order.
        string output = Run("player 3 2 300\n" + Chest + "item container Axe 1 1 1 Tool 1 0\n" +
            "item container Sword 1 1 1 OneHandedWeapon 2 0\n" + "click container 0 0\n" + Press +
            "click container 1 0\n" + Press + "click container 2 0\n" + Press);
        Assert.Equal(new[] { "player Axe 1 at 0,0", "player Sword 1 at 1,0", "player Wood 10 at 0,1" }, Stacks(output));
    }

    [Fact]
    public void OnlyAPlainClickPicksAndClosingForgetsIt()
    {
        // Split and Move clicks pick nothing; the plain click is forgotten by close, and the
        // reopened Chest is a new container.
        string output = Run(Chest + "click container 0 0 Split\n" + Press + "click container 0 0 Move\n" + Press +
            "click container 0 0\nclose\n" + Chest + Press);
        Assert.Equal(new[] { NothingSelected, NothingSelected, NothingSelected }, Messages(output));
    }

    [Fact]
    public void ReleasesADragWhoseItemLeftItsInventory()
    {
        ItemDrop.ItemData? draggedAfterFirstPress = null;
        // Lines starting with # are skipped by the host but still reach the hook, so they act as
        // cues. DeselectAfterRestock is off so the second press reuses the Wood pick.
        Run(Chest + "item container Stone 10 50 1 Material 1 0\n# drag 1\nclick container 0 0\n" + Press +
            "# check\nitem container Wood 5 50 1 Material 0 0\n# drag 0\nclick container 0 0\n" + Press,
            "[Behaviour]\nDeselectAfterRestock = false\n",
            line =>
            {
                InventoryGui gui = InventoryGui.instance!;
                if (line.StartsWith("# drag"))
                {
                    gui.m_dragInventory = gui.m_currentContainer!.GetInventory();
                    // The digit at the end of the cue line gives the x of the container slot to
                    // drag, in row 0.
                    gui.m_dragItem = gui.m_dragInventory.GetItemAt(line[^1] - '0', 0);
                    gui.m_dragGo = new UnityEngine.GameObject();
                }
                else if (line == "# check")
                {
                    // The hook fires when the host reads this line, which comes after the first
                    // press and its frames.
                    draggedAfterFirstPress = gui.m_dragItem;
                }
            });
        // The Stone stayed in the container, so its drag stays; the Wood left, so its drag is released.
        Assert.Equal("Stone", draggedAfterFirstPress?.m_shared.m_name);
        Assert.Null(InventoryGui.instance!.m_dragItem);
        Assert.Null(InventoryGui.instance.m_dragGo);
    }

    private static string Run(string scenario, string cfg = "", Action<string>? onLine = null)
    {
        // A fresh folder each run, so no cfg or other file from an earlier test is seen.
        DirectoryInfo folder = Directory.CreateTempSubdirectory();
        Directory.CreateDirectory(Path.Combine(folder.FullName, "BepInEx", "config"));
        // The plugin reads its settings from this file; an empty cfg string leaves all defaults.
        File.WriteAllText(Path.Combine(folder.FullName, "BepInEx", "config", "solrorio.Restock.cfg"), cfg);
        TextWriter console = System.Console.Out;
        var output = new StringWriter();
        Environment.CurrentDirectory = folder.FullName;
        System.Console.SetOut(output);
        try
        {
            Host.Scenario.Run(new HookedReader(scenario, onLine ?? (_ => { })));
        }
        finally
        {
            // Restored in finally so a scenario that throws does not leave later output captured;
            // the folder is deleted with everything in it.
            System.Console.SetOut(console);
            folder.Delete(true);
        }

        return output.ToString();
    }

    private static string[] Messages(string output) =>
        Regex.Matches(output, @"\[Center message\] (.*)").Select(match => match.Groups[1].Value).ToArray();

    // The stacks printed after the last press.
    private static string[] Stacks(string output) =>
        output[output.LastIndexOf("> press")..].Split('\n')
            .Where(line => line.StartsWith("player ") || line.StartsWith("container ")).ToArray();

    // Lets a test act on the game between two lines, as the player does with a drag.
    private sealed class HookedReader(string text, Action<string> onLine) : StringReader(text)
    {
        public override string? ReadLine()
        {
            // The hook runs before the line is returned, so its change is in place before the host
            // plays that line.
            string? line = base.ReadLine();
            if (line != null)
            {
                onLine(line);
            }

            return line;
        }
    }
}
