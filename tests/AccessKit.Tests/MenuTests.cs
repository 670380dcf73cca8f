using Xunit;

namespace AccessKit.Tests;

public class InstallTests : GameTest
{
    /// <summary>
    /// The base constructor neither starts the mod nor the game, so each test calls Mod.Start
    /// itself; Dispose still calls Mod.Stop.
    /// </summary>
    public InstallTests() : base(start: false) { }

    [Fact]
    public void StartFindsThePaintersAndHooks()
    {
        Assert.True(Mod.Start(Game, Game.Module, Game.ModuleSize));
        string log = LogSinceStart();
        // Each found address is logged as an offset from the module base: painters in plain hex,
        // and hooks as 16 padded hex digits.
        Assert.Contains($"painters index=0x{Game.Module:X} coord=0x{Game.Module + 0x100:X} selected=0x{Game.Module + 0x200:X}", log);
        Assert.Contains($"text-apply hook @ 0x{Game.Module + 0x300:X16}", log);
        Assert.Contains($"cellGetter=0x{Game.Module + 0x400:X}", log);
        Assert.Contains($"state hook @ 0x{Game.Module + 0x500:X16}", log);
        Assert.Contains($"localize hook @ 0x{Game.Module + 0x600:X16}", log);
    }

    [Fact]
    public unsafe void StartFailsWithoutGainFocus()
    {
        // A pinned block of 4096 zero bytes stands in for the module, and Start must fail and log
        // that no GainFocus painter was found.
        fixed (byte* zeroed = new byte[4096])
            Assert.False(Mod.Start(Game, (nint)zeroed, 4096));
        Assert.Contains("FAILED: no GainFocus painter found", LogSinceStart());
    }
}

public class MenuTests : GameTest
{
    private const string Cell = "_root.mainMenu.grid.Cell_";

    [Fact]
    public void FocusSaysItemWithPositionWithoutEmptySlots()
    {
        // The null slot is left out of the count: four slots with one empty give "of 3".
        Game.Grid("main", Cell + 0, null, Cell + 2, Cell + 3);
        Game.SetText(Cell + "0.FocusElement.FocusText0.Text", "STORY");
        Game.SetText(Cell + "0.FocusElement.DescText.Text", "Play the story");
        Game.SetText(Cell + "2.FocusElement.FocusText0.Text", "ONLINE");
        Game.Focus("main", 0);
        Assert.True(Says("STORY, Play the story, 1 of 3"));
        Game.FocusAt("main", 2, 0);
        // Cell 2 is the second real cell, so it reads 2 of 3.
        Says("ONLINE, 2 of 3");
    }

    [Fact]
    public void EmptySlotPositions()
    {
        // The focused placeholder counts the real cells before it; a grid of placeholders only
        // falls back to the raw index.
        Game.Grid("main", Cell + 0, null, Cell + 2);
        Game.Focus("main", 1);
        // In Cell_0, empty, Cell_2, the placeholder at index 1 has one real cell before it and two
        // real cells in all: 1 of 2. In a grid of two placeholders, index 1 gives 2 of 2.
        Says("1 of 2");
        Game.Grid("empty", null, null);
        Game.Focus("empty", 1);
        Says("2 of 2");
    }

    [Fact]
    public void SameLineIsRepeatedOnlyFromAnotherGrid()
    {
        Game.Grid("a", Cell + 0);
        Game.Grid("b", Cell + 0);
        Game.SetText(Cell + "0.FocusElement.FocusText0.Text", "STORY");
        Game.Focus("a", 0);
        Says("STORY, 1 of 1");
        Game.Focus("a", 0);
        // Focusing the same cell of the same grid again stays silent.
        SaysNothing();
        Game.Focus("b", 0);
        Says("STORY, 1 of 1");
    }

    [Fact]
    public void LiveValueIsSpokenAlone()
    {
        const string cell = "_root.options.grid.Cell_0";
        Game.Grid("options", cell, "_root.options.grid.Cell_1");
        Game.SetText(cell + ".FocusElement.FocusText0.Text", "MUSIC");
        Game.SetText(cell + ".FocusElement.ValueText.Text", "5");
        Game.Focus("options", 0);
        Says("MUSIC, 5, 1 of 2");
        Game.SetText(cell + ".FocusElement.ValueText.Text", "6");
        // After the first full line, a change of the focused cell's value is spoken on its own and
        // interrupts.
        Assert.True(Says("6"));
    }

    [Fact]
    public void TabIsSpokenAndTheNextItemQueued()
    {
        const string tab = "_root.gearMenu.NavigationInterfaceLayer.Cell_1";
        Game.SetText(tab + ".FocusElement.FocusText0.Text", "INVENTORY");
        Game.SetState(tab, "GainFocus");
        Assert.True(Says("INVENTORY"));
        Game.Grid("main", Cell + 0);
        Game.SetText(Cell + "0.FocusElement.FocusText0.Text", "HEAD");
        Game.Focus("main", 0);
        // The tab name interrupts, and the grid item focused after it is queued behind it.
        Assert.False(Says("HEAD, 1 of 1"));
    }

    [Fact]
    public void ConfirmDialogHoldsGridFocusUntilAnOptionIsSelected()
    {
        const string dialog = "_root.pause.confirmDialog";
        Game.SetText(dialog + ".message.MenuLabel.Text", "QUIT MATCH?");
        Game.SetState(dialog, "BuildOnConfirm");
        Game.SetText(dialog + ".option0.option.text", "YES");
        Game.SetState(dialog + ".option0", "GainFocus");
        Assert.True(Says("QUIT MATCH?"));
        // The dialog message interrupts and its first option is queued after it.
        Assert.False(Says("YES"));
        Game.Grid("main", Cell + 0);
        Game.SetText(Cell + "0.FocusElement.FocusText0.Text", "STORY");
        Game.Focus("main", 0);
        // While the dialog is open, grid focus is held back.
        SaysNothing();
        Game.SetState(dialog + ".option0", "Selected");
        Game.Focus("main", 0);
        // Once an option reaches Selected, grid focus is spoken again.
        Says("STORY, 1 of 1");
    }

    [Fact]
    public void HubCategoryFromTheCompletionBar()
    {
        Game.SetText("_root.hub.completionBar.completion.title.Text", "STORY COMPLETION 40%");
        Game.SetText("_root.hub.topDesc.Text", "Relive it");
        Game.Grid("hub", "_root.hub.mainCategories.Cell_0", "_root.hub.mainCategories.Cell_1");
        Game.Focus("hub", 1);
        // The category name is the completion bar title without "COMPLETION 40%", and the
        // description follows the position.
        Says("STORY, 2 of 2, Relive it");
    }

    [Fact]
    public void OnlineSlotsAndGuildCards()
    {
        const string slot = "_root.lobby.PlayerSlotGridSelectElement.Cell_0.FocusElement.PlayerSlotElement.";
        Game.SetText(slot + "playerModuleElement.gamertag.gamertagText.Text", "Kal");
        Game.SetText(slot + "playerModuleElement.playerLevel.centerText.Text", "42");
        Game.SetText(slot + "playerStatsElement.wins.value.valueText", "10");
        Game.Grid("slots", "_root.lobby.PlayerSlotGridSelectElement.Focus_0", "_root.lobby.PlayerSlotGridSelectElement.Focus_1");
        Game.Focus("slots", 0);
        Says("Kal, level 42, wins 10, 1 of 2");
        Game.Focus("slots", 1);
        // Slot texts are painted under Cell_0 while the grid cells are Focus_0 and Focus_1; the
        // second slot, with no player texts, reads as an empty slot.
        Says("Empty slot, 2 of 2");
        Game.SetText("_root.guilds.guildCard0.guildName.Text", "JL");
        Game.SetText("_root.guilds.guildCard0.members.numText", "25");
        Game.Grid("guilds", "_root.guilds.guildCard0");
        Game.Focus("guilds", 0);
        Says("JL, members 25, 1 of 1");
    }

    [Fact]
    public void ChestRosterAndLessonCells()
    {
        Game.SetText("_root.vault.chestSelect.cell0.title.titleText", "GOLD BOX");
        Game.SetText("_root.vault.chestSelect.cell0.count.countText", "3");
        Game.Grid("chests", "_root.vault.chestSelect.cell0");
        Game.Focus("chests", 0);
        // The chest count is read as owned.
        Says("GOLD BOX, 3 owned, 1 of 1");
        Game.SetText("_root.roster.Cell_0.charHighlight.info.charText", "BATMAN");
        Game.SetText("_root.roster.Cell_0.charHighlight.info.levelText.Text", "12");
        Game.SetText("_root.roster.Cell_0.charHighlight.info.itemCountText", "40");
        Game.Grid("roster", "_root.roster.Cell_0");
        Game.Focus("roster", 0);
        Says("BATMAN, Level 12, 40 gear, 1 of 1");
        Game.SetText("_root.training.lessonHeader.Text", "BASICS");
        Game.SetText("_root.training.lessonItem0.lessonName.Text", "BLOCKING");
        Game.Grid("lessons", "_root.training.lessonItem0");
        Game.Focus("lessons", 0);
        // The lesson name comes first and its section header follows it.
        Says("BLOCKING, BASICS, 1 of 1");
    }

    [Fact]
    public void PortalAndEventDetails()
    {
        Game.SetText("_root.mv.portalDetails.titleText.Text", "DARK KNIGHT");
        Game.SetText("_root.mv.threatLevel.earthText.Text", "EARTH 3");
        Game.SetText("_root.mv.threatLevel.difficultyText.Text", "HARD");
        Game.Grid("portals", "_root.mv.groupSelect.menuLines.Cell_0");
        Game.Focus("portals", 0);
        // Earth and difficulty are joined with a full stop, not a comma.
        Says("DARK KNIGHT, EARTH 3. HARD, 1 of 1");
        Game.SetText("_root.eventsAll.eventDesc.eventLoreText.Text", "Stop him.");
        Game.SetText("_root.eventsAll.req.eventLine0.event.Text", "Level 10");
        Game.SetText("_root.eventsAll.rw.chestReward0.chestText.Text", "GOLD BOX");
        Game.SetText("_root.eventsAll.rw.chestReward0.scoreText.Text", "5000");
        Game.Grid("events", "_root.eventsAll.list.Cell_0");
        Game.Focus("events", 0);
        // The event description, then the requirements after "Requires:" and the chest reward with
        // its score after "Rewards:".
        Says("Stop him., Requires: Level 10. Rewards: GOLD BOX at 5000, 1 of 1");
    }
}
