using Xunit;

namespace AccessKit.Tests;

public class InstallTests : GameTest
{
    public InstallTests() : base(start: false) { }

    [Fact]
    public void StartFindsThePaintersAndHooks()
    {
        Assert.True(Mod.Start(Game, Game.Module, Game.ModuleSize));
        string log = LogSinceStart();
        Assert.Contains($"painters index=0x{Game.Module:X} coord=0x{Game.Module + 0x100:X} selected=0x{Game.Module + 0x200:X}", log);
        Assert.Contains($"text-apply hook @ 0x{Game.Module + 0x300:X16}", log);
        Assert.Contains($"cellGetter=0x{Game.Module + 0x400:X}", log);
        Assert.Contains($"state hook @ 0x{Game.Module + 0x500:X16}", log);
        Assert.Contains($"localize hook @ 0x{Game.Module + 0x600:X16}", log);
    }

    [Fact]
    public unsafe void StartFailsWithoutGainFocus()
    {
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
        Game.Grid("main", Cell + 0, null, Cell + 2, Cell + 3);
        Game.SetText(Cell + "0.FocusElement.FocusText0.Text", "STORY");
        Game.SetText(Cell + "0.FocusElement.DescText.Text", "Play the story");
        Game.SetText(Cell + "2.FocusElement.FocusText0.Text", "ONLINE");
        Game.Focus("main", 0);
        Assert.True(Says("STORY, Play the story, 1 of 3"));
        Game.FocusAt("main", 2, 0);
        Says("ONLINE, 2 of 3");
    }
}
