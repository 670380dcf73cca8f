/*
 * Checks the move list: headers, moves and their sub-rows, frame data read with the focused move,
 * and tag count changes. Rows live under GridSelectInterface and frame data under FrameDataLayer.
 */
using Xunit;

namespace AccessKit.Tests;

public class MoveListTests : GameTest
{
    private const string Row = "_root.MoveListBaseLayer.Elements.GridSelectInterface.Cell_";
    private const string Data = "_root.MoveListBaseLayer.Elements.FrameDataLayer.Cell_";

    [Fact]
    public void MovesHeadersSubRowsAndFrameData()
    {
        // The Centered state on row 0 makes it a header, and its text sits in FocusText2.
        Game.SetState(Row + "0.FocusElement", "Centered");
        Game.SetText(Row + "0.FocusElement.FocusText2.Text", "BASICS");
        Game.SetText(Row + "1.FocusElement.FocusText0.Text", "Batarang");
        Game.SetText(Row + "1.FocusElement.FocusText1.Text", "[Down] [BP]");
        Game.SetText(Row + "2.FocusElement.FocusText3.Text", "Air Batarang");
        Game.SetText(Row + "2.FocusElement.FocusText4.Text", "[Up] [BP]");
        Game.SetText(Data + "0.Text0.Text", "STARTUP");
        Game.SetText(Data + "0.Text1.Text", "12.0");
        Game.SetText(Data + "1.Text0.Text", "BLOCK ADV");
        Game.SetText(Data + "1.Text1.Text", "-3");
        Game.Grid("moves", Row + 0, Row + 1, Row + 2);
        Game.Focus("moves", 1);
        // The button tags become words, "12.0" is read as 12, "BLOCK ADV" as block advantage, and
        // -3 as minus 3.
        Says("Batarang, Down Back Punch, 2 of 3, startup 12, block advantage minus 3");
        Game.Focus("moves", 0);
        Says("BASICS, 1 of 3");
        Game.Focus("moves", 2);
        // A sub-row in FocusText3 and FocusText4 names the move above it with "under", and gets
        // the same frame data.
        Says("Air Batarang, Up Back Punch, under Batarang, 3 of 3, startup 12, block advantage minus 3");
    }

    [Fact]
    public void TagCountChangesSayTaggedOrUntagged()
    {
        const string tag = "_root.MoveListBaseLayer.taggedTextVis.moveHeader_2.Text";
        Game.SetText(tag, "Tagged 2/10");
        // The first count is only remembered; a later rise says tagged and a fall says untagged.
        SaysNothing(300);
        Game.SetText(tag, "Tagged 3/10");
        Says("tagged, 3 of 10");
        Game.SetText(tag, "Tagged 2/10");
        Says("untagged, 2 of 10");
    }
}
