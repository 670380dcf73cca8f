using Xunit;

namespace AccessKit.Tests;

public class GearTests : GameTest
{
    /// <summary>
    /// Virtual key 115 is F4, which rereads the last gear card.
    /// </summary>
    private const int F4 = 115;

    /// <summary>
    /// Paints the five texts of one gear card under the given module path prefix, so the same card
    /// can appear in different places on the screen.
    /// </summary>
    private void PaintCard(string module, string gear, string strength)
    {
        Game.SetText(module + "gearName.Text", gear);
        Game.SetText(module + "rarityState.rarityText.Text", "EPIC");
        Game.SetText(module + "level.Text", "12");
        Game.SetText(module + "statsLine.strStat.statText.Text", strength);
        Game.SetText(module + "characterText.Text", "BATMAN");
    }

    [Fact]
    public void DyeTileWithPrice()
    {
        Game.Grid("dyes", "_root.gear.dyes.dyeGrid.Cell_0", "_root.gear.dyes.dyeGrid.Cell_1", "_root.gear.dyes.dyeGrid.Cell_2");
        Game.Focus("dyes", 1);
        // The focused dye tile has no texts yet, so nothing may be spoken until its price,
        // description and name are painted.
        SaysNothing(300);
        Game.SetText("_root.gear.dyes.priceVis.priceText", "1,200 / 500");
        Game.SetText("_root.gear.dyes.genMsgVis.descText", "Rare");
        Game.SetText("_root.gear.dyes.dyeHeader.dyeName.Text", "CRIMSON");
        // Index 1 of three tiles gives 2 of 3, and the price text "1,200 / 500" is read as what
        // the player has and what the tile costs.
        Says("CRIMSON, 2 of 3, costs 500, you have 1,200, Rare");
    }

    [Fact]
    public void GearCardsUnlocksAndF4()
    {
        PaintCard("_root.gear.gearCard.module.", "Cowl", "120 (+15)");
        // "(+15)" after the strength becomes "15 higher than equipped".
        Says("BATMAN, Cowl, EPIC, Level 12, Strength 120, 15 higher than equipped");
        PaintCard("_root.gear.gearBaseLeft.gearVis0.gearVis.gearCard.module.", "Mask", "90");
        // A card under gearVis0 of gearBaseLeft is announced as new gear.
        Says("New gear acquired. BATMAN, Mask, EPIC, Level 12, Strength 90");
        Game.Grid("parts", "_root.gear.parts.partsGrid.Cell_0");
        Game.Focus("parts", 0);
        Game.Press(F4);
        // F4 rereads the last card while the parts grid has focus, without the new-gear prefix.
        Says("BATMAN, Mask, EPIC, Level 12, Strength 90");
    }

    [Fact]
    public void PartsGridStatArrowsAndPackedDifferences()
    {
        const string grid = "_root.gear.parts.partsGrid.";
        Game.Grid("parts", grid + "Cell_0");
        Game.SetText(grid + "Cell_0.FocusElement.FocusText0.Text", "Cowl");
        Game.SetText(grid + "rarityText.Text", "EPIC");
        Game.SetText(grid + "statsLine.strStat.statText.Text", "<font color=\"#FFD700\">130</font>");
        Game.SetText(grid + "statsLine.defStat.statText.Text", "<font color=\"#FF0000\">40</font>");
        Game.SetText(grid + "statsLine.ablStat.statText.Text", "<font color=\"#FF0000\">24935 (-379)</font>");
        Game.Focus("parts", 0);
        // The #FFD700 font reads as up and the #FF0000 font as down, but a stat that carries its
        // own difference, "(-379)", gets "lower than equipped" instead of an arrow; the spoken
        // order is Strength, Ability, Defense, whatever order the texts were painted in.
        Says("Cowl, EPIC, Strength 130 up, Ability 24935, 379 lower than equipped, Defense 40 down, 1 of 1");
    }

    [Fact]
    public void CustomizeSlotDetail()
    {
        Game.Grid("slots", "_root.customizeMain.sections.grid.Cell_0");
        Game.SetText("_root.customizeMain.sections.grid.Cell_0.FocusElement.FocusText0.Text", "Cowl");
        Game.SetText("_root.customizeMain.callout_0.calloutText.Text", "HEAD");
        Game.SetText("_root.customizeMain.slotModule0.gearHeader.gearName.Text", "Cowl");
        Game.SetText("_root.customizeMain.slotModule0.gearHeader.levelText.Text", "12");
        Game.SetText("_root.customizeMain.slotModule0.statText.Text", "[STR] +12 [DEF] 30");
        Game.Focus("slots", 0);
        // The callout leads, and the bracketed stat tags in "[STR] +12 [DEF] 30" become "Strength
        // +12, Defense 30" after "this piece".
        Says("HEAD, Cowl, Level 12, this piece Strength +12, Defense 30, 1 of 1");
    }

    [Fact]
    public void LootCellCardReplacesTheName()
    {
        const string cell = "_root.reward.lootDropCells.cell0";
        Game.SetText(cell + ".cellVis.items.gearModule.gearName.Text", "Cowl");
        Game.SetText(cell + ".cellVis.items.gearModule.rarityState.rarityText.Text", "EPIC");
        Game.SetText(cell + ".cellVis.items.gearModule.characterText.Text", "BATMAN");
        Game.Grid("loot", cell);
        Game.Focus("loot", 0);
        // The gear card inside the loot cell supplies the name, so the line is the card followed
        // by the position.
        Says("BATMAN, Cowl, EPIC, 1 of 1");
    }
}
