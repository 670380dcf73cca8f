/*
 * Checks how single screens are read: title prompt, message boxes, chapter titles, fighter and
 * arena select, fighter choice, tutorials, fighter strategy, match end, match options, vault
 * rewards, profile cards, difficulty and on-screen controls. F4, F7 and F8 are the virtual keys
 * 115, 118 and 119 used to reread a screen.
 */
using Xunit;

namespace AccessKit.Tests;

public class ScreenTests : GameTest
{
    private const int F4 = 115, F7 = 118, F8 = 119;

    [Fact]
    public void PressStartWhileShown()
    {
        // The prompt is read because its state was set to BuildOn before its text was painted.
        Game.SetState("_root.title.pressStart", "BuildOn");
        Game.SetText("_root.title.pressStart.message.text", "PRESS ANY BUTTON");
        Says("PRESS ANY BUTTON");
    }

    [Fact]
    public void MessageBoxNamesItsButtons()
    {
        Game.SetText("_root.popup.navigationGroup.Pos.optionLeftButton", "[Confirm]");
        Game.SetText("_root.popup.navigationGroup.Pos.optionLeft", "RETRY");
        Game.SetText("_root.popup.navigationGroup.Pos.optionRightButton", "[Cancel]");
        Game.SetText("_root.popup.navigationGroup.Pos.optionRight", "QUIT");
        Game.SetText("_root.popup.msgBoxAnim.mainText.messaging", "Connection lost.");
        // The message text is painted last; Confirm is read as A button and Cancel as B button.
        Says("Connection lost., A button RETRY, B button QUIT");
        Game.SetText("_root.popup.navigationGroup.Pos.optionLeftButton", "[Select]");
        Game.SetText("_root.popup.navigationGroup.Pos.optionRightButton", "[Hold]");
        Game.SetText("_root.popup.msgBoxAnim.mainText.messaging", "Leave?");
        // Select is read as X button, and Hold stays as Hold.
        Says("Leave?, X button RETRY, Hold QUIT");
    }

    [Fact]
    public void ChapterTitle()
    {
        Game.SetText("_root.chapter.elements.title.nameText.Text", "BATMAN");
        Game.SetText("_root.chapter.elements.title.sceneText.Text", "CHAPTER 1");
        // The scene text comes before the name, whatever order they are painted in.
        Says("CHAPTER 1, BATMAN");
    }

    [Fact]
    public void FighterAndArenaSelect()
    {
        Game.SetState("_root.charSelect.cells.Cell_3.highlightP1", "GainFocus");
        Game.SetText("_root.charSelect.P1module.charNameVis.nameText.Text", "SUPERMAN");
        Says("SUPERMAN");
        Game.SetState("_root.charSelect.cells.Cell_4.highlightP2", "GainFocus");
        Game.SetText("_root.charSelect.P2module.charNameVis.nameText.Text", "BANE");
        // A player 1 highlight gives the name alone, and a player 2 highlight adds the "Player 2"
        // prefix.
        Says("Player 2, BANE");
        Game.SetText("_root.grid.p1ArenaName.arenaName.Text", "GOTHAM CITY");
        Says("GOTHAM CITY");
    }

    [Fact]
    public void FighterChoiceAndF8()
    {
        Game.Press(F8);
        Says("No choice to repeat");
        Game.SetText("_root.clash.messageText.Text", "CHOOSE");
        Game.SetText("_root.clash.leftPlayerName.Text", "HARLEY");
        Game.SetText("_root.clash.rightPlayerName.Text", "IVY");
        // F8 before any choice says "No choice to repeat"; once both names are painted, the
        // message leads the push left and right line.
        Says("CHOOSE. Push left for HARLEY, push right for IVY.");
        Game.Press(F8);
        Says("CHOOSE. Push left for HARLEY, push right for IVY.");
    }

    [Fact]
    public void TutorialSpeaksWhatChangedAndRereadsWhole()
    {
        Game.SetText("_root.tut.topMessage.title.Text", "BLOCKING");
        Game.SetText("_root.tut.topMessage.mainText.Text", "Hold [Away] to block");
        Game.SetText("_root.tut.topMessage.counterText.Text", "1/5");
        Says("BLOCKING. Hold Away to block. task 1 of 5");
        Game.SetText("_root.tut.topMessage.counterText.Text", "2/5");
        // Only the counter changed, so only the task count is spoken.
        Says("task 2 of 5");
        Game.Press(F4);
        // F4, and the pad gesture after it, reread the whole tutorial.
        Says("BLOCKING. Hold Away to block. task 2 of 5");
        Game.PadRepeat();
        Says("BLOCKING. Hold Away to block. task 2 of 5");
    }

    [Fact]
    public void FighterStrategyFromTrainingOnly()
    {
        Game.Localize("Menus", "Training_Char_Batman_Overview", "Not this.");
        // Only the Training section is spoken: the same key from Menus stays silent.
        SaysNothing();
        Game.Localize("Training", "Training_Char_Batman_Overview", "Use [FP] to poke.");
        Says("Use Front Punch to poke.");
        // A line the pending readout already holds keeps the lines before it.
        Game.Localize("Training", "Training_Char_Batman_Overview", "Use [FP] to poke.");
        Game.Localize("Training", "Training_Char_Batman_Zoning_Text", "Keep away.");
        Game.Localize("Training", "Training_Char_Batman_Overview", "Use [FP] to poke.");
        // The expected readout joins the overview and the zoning line, with the overview spoken
        // once.
        Says("Use Front Punch to poke. Keep away.");
    }

    [Fact]
    public void MatchEnd()
    {
        Game.SetText("_root.end.winnerName.Text", "SUPERMAN");
        Game.SetText("_root.end.rewardsVis.reward0.rewardName.Text", "500 CREDITS");
        Game.SetText("_root.end.rewardsVis.reward1.gearName.Text", "Gauntlets");
        Game.SetText("_root.end.promptTextVis.Text", "Press [Confirm]");
        // Winner, rewards and prompt come as one line, and the tags are stripped from the prompt.
        Says("Winner, SUPERMAN. Rewards: 500 CREDITS, Gauntlets. Press Confirm");
    }

    [Fact]
    public void MatchOptionSpeaksOnlyAChange()
    {
        Game.SetText("_root.matchOptions.option2.optionLine.Text", "ROUNDS");
        Game.SetText("_root.matchOptions.switchModule_P1.option2.settingText.Text", "1");
        // The first value of an option is only remembered, and a change speaks the label with the
        // new value.
        SaysNothing();
        Game.SetText("_root.matchOptions.switchModule_P1.option2.settingText.Text", "3");
        Says("ROUNDS, 3");
    }

    [Fact]
    public void VaultRewardAndProfileCard()
    {
        Game.SetText("_root.krypt.unlockPopupKrypt.contextPreambleText.Text", "YOU FOUND");
        Game.SetText("_root.krypt.unlockPopupKrypt.unlockHeader.Text", "GEAR");
        Game.SetText("_root.krypt.unlockPopupKrypt.unlockHeaderLarge.Text", "Cowl");
        Says("YOU FOUND. GEAR. Cowl");
        Game.SetText("_root.hero.playerModuleInterface.gamertag.gamertagText.Text", "Kal");
        Game.SetText("_root.hero.playerModuleInterface.playerLevel.centerText.Text", "20");
        Game.SetText("_root.hero.statTextInterface.Cell_0.title.titleText", "WINS");
        Game.SetText("_root.hero.statTextInterface.Cell_0.value.valueText", "12");
        Game.SetText("_root.hero.titleTextElement.statsTitle.Text", "STATS");
        Says("Kal, level 20, STATS, WINS 12");
    }

    [Fact]
    public void DifficultyIsNotRepeatedWithinItsWindow()
    {
        Game.SetText("_root.ladder.optionBox.optionText.Text", "HARD");
        Says("HARD");
        Game.SetText("_root.ladder.optionBox.optionText.Text", "HARD");
        // Painting the same difficulty again inside its window stays silent.
        SaysNothing();
    }

    [Fact]
    public void ControlsAreQueuedAndF7RereadsThem()
    {
        Game.Press(F7);
        Says("No controls shown");
        Game.SetText("_root.nav.navText.Text", "[Confirm] Select");
        // Controls are queued when painted, and F7 rereads them as an interrupting line.
        Assert.False(Says("Confirm Select"));
        Game.Press(F7);
        Assert.True(Says("Confirm Select"));
    }
}
