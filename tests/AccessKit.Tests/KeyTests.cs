using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace AccessKit.Tests;

public class KeyTests : GameTest
{
    private const int F1 = 112, F6 = 117, F9 = 120, F10 = 121, F11 = 122;

    [Fact]
    public void F1ReadsTheScreenOldestFirst()
    {
        Game.Press(F1);
        // With nothing painted, F1 says "Nothing on screen".
        Says("Nothing on screen");
        Game.SetText("_root.info.line0.Text", "FIRST");
        Game.SetText("_root.info.line1.Text", "SECOND [FP]");
        Game.SetText("_root.info.line0Shadow.Text", "FIRST");
        Game.Press(F1);
        // The shadow copy of line0 with the same text is not read twice, and [FP] is spoken as
        // Front Punch.
        Says("FIRST, SECOND Front Punch");
    }

    [Fact]
    public void F9AndThePadRepeatTheLastLine()
    {
        Game.Press(F9);
        // F9 before any line has been spoken says "Nothing to repeat".
        Says("Nothing to repeat");
        Game.SetText("_root.grid.p1ArenaName.arenaName.Text", "GOTHAM CITY");
        Says("GOTHAM CITY");
        Game.Press(F9);
        Says("GOTHAM CITY");
        Game.PadRepeat();
        Says("GOTHAM CITY");
    }

    [Fact]
    public void F6SavesAScreenshot()
    {
        Game.Press(F6);
        Says("Screenshot requested");
        string shot = Heard(t => t.StartsWith("Screenshot saved, ") && t.EndsWith(".bmp") && !t.EndsWith("-qte.bmp"), "Screenshot saved").Text;
        string file = Path.Combine(AppContext.BaseDirectory, "screenshots", shot.Substring("Screenshot saved, ".Length));
        // A 54-byte bitmap header plus 320 by 180 pixels of 4 bytes each: 230,454 bytes.
        Assert.Equal(54 + 320 * 180 * 4, new FileInfo(file).Length);
        Game.SetText("_root.clash.leftPlayerName.Text", "HARLEY");
        Game.SetText("_root.clash.rightPlayerName.Text", "IVY");
        Says("Choose your fighter. Push left for HARLEY, push right for IVY.");
        Game.Press(F6);
        // While a fighter choice is on screen, the saved name ends in -qte.bmp; the first wait
        // above excludes that ending so the two shots are told apart.
        Heard(t => t.StartsWith("Screenshot saved, ") && t.EndsWith("-qte.bmp"), "Screenshot saved, …-qte.bmp");
    }

    [Fact]
    public void F10SwitchesTheDump()
    {
        string dump = Path.Combine(AppContext.BaseDirectory, "AccessKit_dump.log");
        string mark = Guid.NewGuid().ToString("N");
        Game.Press(F10);
        Says("Diagnostic log on");
        Game.SetText("_root.menu." + mark + ".FocusText0.Text", "STORY");
        Game.Press(F10);
        Says("Diagnostic log off");
        Game.SetText("_root.menu." + mark + ".DescText.Text", "Play");
        string written = File.ReadAllText(dump);
        // Text painted while the dump is on is logged as a [Name] pair, and text painted after F10
        // turns it off is not; the Guid mark ties both lines to this run.
        Assert.Contains("[Name] _root.menu." + mark + ".FocusText0.Text = STORY", written);
        Assert.DoesNotContain(mark + ".DescText", written);
    }

    [Fact]
    public void F11SavesAReportWithTheLog()
    {
        Game.Press(F11);
        string said = Heard(t => t.StartsWith("Report saved, AccessKit_report_") && t.EndsWith(".zip"), "Report saved").Text;
        string zip = Path.Combine(AppContext.BaseDirectory, said.Substring("Report saved, ".Length));
        using var archive = ZipFile.OpenRead(zip);
        // The zip named in the spoken line must hold a non-empty AccessKit.log.
        Assert.Contains(archive.Entries, e => e.FullName == "AccessKit.log" && e.Length > 0);
    }

    [Fact]
    public void AfterStopPaintingSaysNothing()
    {
        const string cell = "_root.options.grid.Cell_0";
        Game.Grid("options", cell);
        Game.SetText(cell + ".FocusElement.FocusText0.Text", "MUSIC");
        Game.SetText(cell + ".FocusElement.ValueText.Text", "5");
        Game.Focus("options", 0);
        Says("MUSIC, 5, 1 of 1");
        Mod.Stop();
        Game.SetText(cell + ".FocusElement.ValueText.Text", "6");
        Game.SetText("_root.grid.p1ArenaName.arenaName.Text", "GOTHAM CITY");
        // Once Mod.Stop has run, neither a value change nor a new arena name may be spoken.
        SaysNothing(300);
    }
}
