/*
 * Drives the game with scripted text commands (tap, call, wait) through Play. It then checks both
 * the screen dump from Commands.Screen, whose lines read "path: text", and the Player model. Each
 * test starts from PlayFirstGame, either directly or through PlayRicherFirstGame, which first
 * edits the seed with UseSeed. The helpers find inventory cells by their exact label and read the
 * overlay shown on them. Cells and the helpers built on it return quoted paths that can be pasted
 * straight into a tap or call command. They read the screen as it is at the moment of the call, so
 * each Play that opens a screen waits before its cells are looked up.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Example;
using Xunit;

/// <summary>
/// Teams and creatures as a player plays them from the start: the team editor, dice, the 3D viewer,
/// the inventory, enhance, evolve, engrave, charm, selling and items.
/// </summary>
public class TeamJobsTests : PlayedGame
{
	// A richer new account: beside the Water team (Sharkellion, Froggle, Batwing) and Rockbeetle, six more
	// Froggles and Magmagor; a fire die, five Draco and three Gemini runes, jewels and gold.
	void PlayRicherFirstGame()
	{
		// The seed is edited before PlayFirstGame runs, so the game it starts creates the account
		// from these values.
		UseSeed(seed => {
			JsonObject water = seed["startup_teams"]["W"].AsObject();
			// Eleven entries, which is the total the inventory test expects in "Zomons: 11/50".
			water["zomons"] = new JsonArray(1, 5, 6, 8, 5, 5, 5, 5, 5, 5, 12);
			// "d0F" is the id the dice test expects to find in Teams[0].dice once the Fire die is
			// placed.
			water["dice"] = new JsonObject { ["d0W"] = 1, ["d1U"] = 1, ["d0F"] = 1 };
			JsonObject account = seed["new_account"].AsObject();
			account["hard_coins"] = 5000;
			// The charm test counts down from this gold: one charm leaves 49500, so it costs 500.
			account["soft_coins"] = 50000;
			// Eight runes in all. The engrave test expects all eight to be back after a restart,
			// and the selling test expects five after its rune sale.
			account["runes"] = new JsonArray(4, 4, 4, 4, 4, 1, 1, 1);
		});
		PlayFirstGame();
	}

	// The cells of a list on the screen showing that label, by path, quoted for a command.
	static List<string> Cells(string list, string label)
	{
		// A matching line looks like "<list path>/.../Label: <label>". Cutting at the last
		// "/Label: " leaves the cell's path, in screen order. Because the match is on the end of
		// the line, "Draco" does not pick up the "Draco+" or "Draco++" cells. The quotes keep
		// paths with spaces whole as one command argument.
		List<string> screen = Commands.Screen();
		return screen
			.Where(line => line.Contains(list + "/") && line.EndsWith("/Label: " + label))
			.Select(line => line.Substring(0, line.LastIndexOf("/Label: ")))
			.Select(cell => "\"" + cell + "\"")
			.ToList();
	}

	// Such cells with no overlay (not in use, not disabled).
	static List<string> FreeCells(string list, string label)
	{
		List<string> screen = Commands.Screen();
		// A cell counts as free when no screen line starts with its unquoted path plus
		// "/Creature/Overlay". Trim removes the quotes Cells added so the prefix matches the raw
		// screen lines.
		return Cells(list, label).Where(cell => !screen.Any(line => line.StartsWith(cell.Trim('"') + "/Creature/Overlay"))).ToList();
	}

	static string FreeCell(string list, string label)
	{
		// Indexing an empty list throws, so a test fails at this point when no free cell with that
		// label is on screen.
		return FreeCells(list, label)[0];
	}

	static string Overlay(string cell)
	{
		// Returns the text after the last ": " on the overlay line, or null when the cell has no
		// overlay. The team-cost test relies on that null for creatures that can be chosen.
		return Commands.Screen().FirstOrDefault(line => line.StartsWith(cell.Trim('"') + "/Creature/Overlay: "))?.Split(": ").Last();
	}

	static CreatureInstance Creature(string name)
	{
		// First throws when no creature has that name. With duplicates it returns whichever
		// instance the dictionary enumerates first.
		return Player.Inventory.Values.First(i => i.Creature.name == name);
	}

	[Fact]
	public void TeamEditorFillsTheFourthSlotAndRefusesACreatureOverTheCost()
	{
		PlayRicherFirstGame();
		// Tapping Slot3 opens the inventory for filling that slot, so the overlays that follow are
		// judged against this team and slot.
		Play("call Zomon Zomon.ShowTeamEditor\nwait 2\ntap \"teamEditor/Container/Scroller/Inside/Content/Team0/Team Slot3\"\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");

		string magmagor = Cells("inventoryScreen", "Magmagor")[0];
		// The dump shows a line break as a backslash followed by n, hence the doubled backslash in
		// the expected text.
		Assert.Equal("Cost\\nExceeded", Overlay(magmagor));
		Assert.Equal("In Use", Overlay(Cells("inventoryScreen", "Sharkellion")[0]));
		Play("tap " + magmagor + "\nwait 1");
		// A cost-exceeded cell opens no creature dialog, so no "Creature/Title: Magmagor" line
		// appears.
		Assert.DoesNotContain(Commands.Screen(), line => line.EndsWith("Creature/Title: Magmagor"));

		// Tapping Rockbeetle opens its creature dialog, and OnSelectButtonPressed puts it into
		// slot 3.
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 1\ncall popup Popup.OnSelectButtonPressed\nwait 3");

		// members[3] is slot 3, the slot that was tapped.
		Assert.Equal(Creature("Rockbeetle").id, Player.Teams[0].members[3]);
		Assert.Contains("Zomon/teamEditor/Container/Scroller/Inside/Content/Team0/costLabel: Cost: 14/20", Commands.Screen());
	}

	[Fact]
	public void DiceGoIntoAnOpenSlotAndALockedSlotOffersToBuyIt()
	{
		PlayRicherFirstGame();
		// Slot 4 is locked on a new account, so tapping it opens the BuyDiceSlot dialog.
		Play("call Zomon Zomon.ShowTeamEditor\nwait 2\ntap teamEditor/Container/Scroller/Inside/Content/Team0/DiceSlots/4\nwait 1");

		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/popup/FrameRoot/Frame/BuyDiceSlot/"));

		// The X button closes the purchase dialog without buying; slot 1 is open and leads to the
		// dice inventory.
		Play("call popup Popup.XButtonPressed\nwait 1\ntap teamEditor/Container/Scroller/Inside/Content/Team0/DiceSlots/1\nwait 2");
		Play("tap " + Cells("diceInventoryScreen", "Fire die")[0] + "\nwait 3");

		// dice[1] is the tapped slot 1. The title line confirms that the editor is shown again
		// after the die is placed.
		Assert.Equal("d0F", Player.Teams[0].dice[1]);
		Assert.Contains("Zomon/teamEditor/titleLabel: EDIT YOUR TEAMS", Commands.Screen());
	}

	[Fact]
	public void HoldingATeamSlotOrAnInventoryCellShowsThatCreatureIn3D()
	{
		PlayFirstGame();
		// OnPointerDown starts the hold, and the 1.5 second wait keeps it down long enough to open
		// the 3D viewer.
		Play("call Zomon Zomon.ShowTeamEditor\nwait 2\ncall \"teamEditor/Container/Scroller/Inside/Content/Team0/Team Slot0\" HoldButton.OnPointerDown 0,0\nwait 1.5");

		List<string> screen = Commands.Screen();
		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Sharkellion", screen);
		Assert.Contains("Zomon/figureViewerOverlay/Bottom/Leader Skill Title: Leader Skill: Team spirit", screen);
		// No rune has been engraved yet, so the first rune slot reads EMPTY.
		Assert.Contains("Zomon/figureViewerOverlay/Bottom/Rune 1/Stats/targetTextUI: EMPTY", screen);

		Play("call Zomon Zomon.FigureViewerBackButtonPressed\nwait 2\ncall Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		Play("call " + Cells("inventoryScreen", "Rockbeetle")[0] + " HoldButton.OnPointerDown 0,0\nwait 1.5");

		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Rockbeetle", Commands.Screen());
	}

	[Fact]
	public void InventorySortsAndFiltersAndCountsOutsideSelling()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");

		Assert.Contains("Zomon/inventoryScreen/countPanel/countLabel: Zomons: 11/50", Commands.Screen());
		// Seven Froggle cells among the eleven creatures.
		Assert.Equal(7, Cells("inventoryScreen", "Froggle").Count);

		// With filter option 2 applied, Magmagor is the only creature label left in the viewport.
		Play("call inventoryScreen InventoryScreen.FilterMenuOption 2\nwait 1");

		Assert.Equal(new[] { "Magmagor" }, Commands.Screen().Where(line => line.StartsWith("Zomon/inventoryScreen/Viewport/") && line.Contains("/Label: ")).Select(line => line.Split(": ").Last()));

		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.SellZomonsButtonPressed\nwait 2");

		// The count panel shows outside selling only; the sell list has no countLabel line.
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("countLabel"));
	}

	[Fact]
	public void EnhanceHoldSpendsGoldUpToTheNextLevelAndJewelsMustSufficeForTheMax()
	{
		PlayFirstGame();
		Play("call Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		// The NextLevel button is held for 5 seconds and raises the level by one. The gold left,
		// 4,840, is the plain account's gold minus the cost of that step.
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 2\ncall \"enhanceScreen/Bottom/NextLevel Button\" EventTrigger.OnPointerDown 0,0\nwait 5");

		Assert.Equal(2, Creature("Rockbeetle").level);
		Assert.Contains("Zomon/topBar/goldLabel: 4,840", Commands.Screen());

		// The plain account's jewels don't cover a premium enhance, so a popup refuses it.
		Play("call enhanceScreen EnhanceScreen.PremiumEnhance\nwait 1");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Not enough jewels", Commands.Screen());
	}

	[Fact]
	public void EvolveTakesFiveFrogglesAtTheLevelLimitAndFailsBelowIt()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowEvolve\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		// Before any enhance, every Froggle in the evolve list carries the "Enhance Required"
		// overlay.
		Assert.All(Cells("inventoryScreen", "Froggle"), cell => Assert.Equal("Enhance\\nRequired", Overlay(cell)));

		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.ShowEnhance\nwait 2");
		// The popup's left button confirms the premium enhance of the first Froggle without an
		// overlay.
		Play("tap " + FreeCell("inventoryScreen", "Froggle") + "\nwait 2\ncall enhanceScreen EnhanceScreen.PremiumEnhance\nwait 1\ncall popup Popup.LeftButtonPressed\nwait 3");
		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.ShowEvolve\nwait 2");
		// Back in evolve, the enhanced Froggle is now the only one without an overlay, so FreeCell
		// picks it as the base.
		Play("tap " + FreeCell("inventoryScreen", "Froggle") + "\nwait 2\ncall Zomon Zomon.ShowEvolveAddZomons\nwait 2");
		// In the add list, every free Froggle is tapped in a single script; the assertion below
		// shows five of them are taken.
		Play(string.Join("\n", FreeCells("inventoryScreen", "Froggle").Select(cell => "tap " + cell)) + "\nwait 1");
		Assert.Contains("Zomon/inventoryScreen/informationBar/Container/Label: 5/5 Zomons selected", Commands.Screen());
		Play("call inventoryScreen InventoryScreen.ConfirmButtonClicked\nwait 3");
		Play("call evolveScreen EvolveScreen.Evolve\nwait 3");

		// Seven Froggles less the five consumed leaves two: the team's member and the evolved
		// base.
		Assert.Equal(2, Player.Inventory.Values.Count(i => i.Creature.name == "Froggle"));
		// The Froggle that is not team slot 1 is the evolved one, now at evolution 1.
		Assert.Equal(1, Player.Inventory.Values.Single(i => i.Creature.name == "Froggle" && i.id != Player.Teams[0].members[1]).evolution);

		// A second premium evolve has no added Froggles, so it ends in "Evolve Failed".
		Play("call evolveScreen EvolveScreen.PremiumEvolve\nwait 1\ncall popup Popup.LeftButtonPressed\nwait 3");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Evolve Failed", Commands.Screen());
	}

	[Fact]
	public void EvolveAutoAddLeavesTheTeamsFroggleOut()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		Play("tap " + FreeCell("inventoryScreen", "Froggle") + "\nwait 2\ncall enhanceScreen EnhanceScreen.PremiumEnhance\nwait 1\ncall popup Popup.LeftButtonPressed\nwait 3");
		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.ShowEvolve\nwait 2");
		Play("tap " + FreeCell("inventoryScreen", "Froggle") + "\nwait 2\ncall Zomon Zomon.ShowEvolveAddZomons\nwait 2");
		// Auto fills the selection, and Confirm consumes it.
		Play("call inventoryScreen InventoryScreen.AutoButtonClicked\nwait 1\ncall inventoryScreen InventoryScreen.ConfirmButtonClicked\nwait 3");

		// The team's Froggle survives; the other five of the six non-team copies are consumed,
		// leaving two.
		Assert.Contains(Player.Teams[0].members[1], Player.Inventory.Keys);
		Assert.Equal(2, Player.Inventory.Values.Count(i => i.Creature.name == "Froggle"));
	}

	[Fact]
	public void EngravingAgainReplacesTheRuneWhichGoesBackToTheInventory()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowEngrave\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		// Engrave slot 1 is shown under "Engrave Slot 1" and stored at EngravedRunes[0].
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 2\ncall engraveScreen EngraveScreen.SelectRuneSlot 1\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Draco")[0] + "\nwait 1\ncall popup Popup.RightButtonPressed\nwait 3");

		Assert.Contains("Zomon/engraveScreen/Bottom/Engrave Slot 1/Label: Draco", Commands.Screen());

		Play("call engraveScreen EngraveScreen.SelectRuneSlot 1\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Gemini")[0] + "\nwait 1");
		// Engraving a filled slot asks before replacing; RightButtonPressed confirms.
		Assert.Contains(Commands.Screen(), line => line.EndsWith("ConfirmEngrave/Bottom/Text: Do you want to replace the\\npreviously engraved rune?"));
		Play("call popup Popup.RightButtonPressed\nwait 3");

		Assert.Equal("Gemini", Creature("Rockbeetle").EngravedRunes[0].rune.name);
		// The replaced Draco counts again among runes with zomonInstanceId 0, giving five.
		Assert.Equal(5, Player.RuneInventory.Values.Count(r => r.rune.name == "Draco" && r.zomonInstanceId == 0));
		// A fresh start reloads the account from the server; all eight runes remain, so replacing
		// discards none.
		Start(server).Execute("wait 3");
		Assert.Equal(8, Player.RuneInventory.Count);
	}

	[Fact]
	public void CharmTakesThreeDracoRunesAndCountsTheMissingGemini()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowCharm\nwait 2\ncall Zomon Zomon.ShowCharmCreatureInventoryForTarget\nwait 1");

		// No creature has an engraved rune yet, so choosing a charm target from creatures is
		// refused.
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: No engraved runes!", Commands.Screen());

		Play("call popup Popup.RightButtonPressed\nwait 1\ncall Zomon Zomon.ShowCharmRuneInventoryForTarget\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Gemini")[0] + "\nwait 1\ntap runeInventoryScreen/runePopup/Button\nwait 2");

		// Three Gemini runes are not enough to charm one, so one is reported missing.
		Assert.Contains("Zomon/charmScreen/missingModeWidgets/missingTextLabel: 1 Gemini runes missing!", Commands.Screen());

		Play("call Zomon Zomon.ShowCharmRuneInventoryForTarget\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Draco")[0] + "\nwait 1\ntap runeInventoryScreen/runePopup/Button\nwait 2\ncall charmScreen CharmScreen.Charm\nwait 6");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/CharmSucceeded/Right/Label: Draco+", Commands.Screen());
		// Five Draco runes less four gone leaves one; the result is named "Draco+", which this
		// count leaves out.
		Assert.Equal(1, Player.RuneInventory.Values.Count(r => r.rune.name == "Draco"));
		Assert.Equal(49500, Player.SoftCoins);
	}

	[Fact]
	public void SellingTakesAFreeCreatureAndRunesButNoTeamMember()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.SellButtonPressed\nwait 1\ncall popup Popup.LeftButtonPressed\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		// Both Sharkellion, a team member, and a free Froggle are tapped; the dialog counts only
		// one.
		Play("tap " + Cells("inventoryScreen", "Sharkellion")[0] + "\ntap " + FreeCell("inventoryScreen", "Froggle") + "\nwait 1\ncall inventoryScreen InventoryScreen.ConfirmButtonClicked\nwait 1");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/SellItem/Layout/Info/Text: 1 Zomons for", Commands.Screen());

		Play("call popup Popup.RightButtonPressed\nwait 3");

		// Eleven creatures less the sold Froggle leaves ten, and Sharkellion is still there.
		Assert.Equal(10, Player.Inventory.Count);
		Assert.Contains(Player.Inventory.Values, i => i.Creature.name == "Sharkellion");

		Play("call inventoryScreen InventoryScreen.RunesButtonClicked\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Gemini")[0] + "\nwait 1");
		Play("call popup Popup.RightButtonPressed\nwait 1\ncall runeInventoryScreen RuneInventoryScreen.ConfirmButtonClicked\nwait 1\ncall popup Popup.RightButtonPressed\nwait 3");

		// Eight runes less the three removed by this rune sale leaves five.
		Assert.Equal(5, Player.RuneInventory.Count);
	}

	[Fact]
	public void PotionsAreDrunkWhileTheButtonIsHeldDustCopiesACreatureAndBallsHaveNoUse()
	{
		// Adds one Dust item to the new account for the copying step.
		UseSeed(seed => seed["new_account"]["items"]["DM"] = 1);
		PlayFirstGame();
		Play("call Zomon Zomon.ShowItemInventory\nwait 2");
		Play("tap " + Cells("itemInventoryScreen", "Basic Ball")[0] + "\nwait 1");

		// A Basic Ball's dialog has no use buttons.
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("UseItem/Buttons"));

		Play("call popup Popup.XButtonPressed\nwait 1");
		Play("tap " + Cells("itemInventoryScreen", "Potion")[0] + "\nwait 1\ncall popup Popup.RightButtonPressed\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 1");
		// The use button is held for 4 seconds, so potions are used one after another until none
		// are left.
		Play("call popup/FrameRoot/Frame/ConfirmUseItem/Buttons/Pressable EventTrigger.OnPointerDown 0,0\nwait 4");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/ConfirmUseItem/Description: Potions: x0", Commands.Screen());

		Play("call popup Popup.XButtonPressed\nwait 3");

		Assert.Equal(0, Player.ItemCount(Item.Type.POTION_M));
		Assert.Equal(2, Creature("Rockbeetle").level);
		// Running out while the button is still held must not log the "No potions left!" message.
		Assert.DoesNotContain("No potions left!", output.ToString());

		Play("call Zomon Zomon.ShowItemInventory\nwait 2");
		Play("tap " + Cells("itemInventoryScreen", "Dust")[0] + "\nwait 1\ncall popup Popup.RightButtonPressed\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		// Dust used on Batwing adds a second Batwing and shows the copy in the 3D viewer.
		Play("tap " + Cells("inventoryScreen", "Batwing")[0] + "\nwait 1\ncall popup Popup.RightButtonPressed\nwait 3");

		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Batwing", Commands.Screen());
		Assert.Equal(2, Player.Inventory.Values.Count(i => i.Creature.name == "Batwing"));
	}

	[Fact]
	public void TeamCostCountsTheOtherMembersOnlyAndInUseIsPerTeamButBlocksSelling()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowTeamEditor\nwait 2\ntap \"teamEditor/Container/Scroller/Inside/Content/Team0/Team Slot0\"\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");

		// Slot 0 is Sharkellion's own slot. Magmagor is not over the cost here because only the
		// other members count, and Sharkellion shows no overlay for the slot it already fills.
		Assert.Null(Overlay(Cells("inventoryScreen", "Magmagor")[0]));
		Assert.Null(Overlay(Cells("inventoryScreen", "Sharkellion")[0]));
		Assert.Equal("In Use", Overlay(Cells("inventoryScreen", "Batwing")[0]));

		Play("call Zomon Zomon.Back\nwait 2\ntap \"teamEditor/Container/Scroller/Inside/Content/Team1/Team Slot0\"\nwait 2");

		// "In Use" is judged per team, so team 1's editor shows team 0's Batwing as free.
		Assert.Null(Overlay(Cells("inventoryScreen", "Batwing")[0]));

		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.SellZomonsButtonPressed\nwait 2");

		// Selling checks every team, so Batwing is marked "In Use" again, and tapping it opens no
		// sale dialog.
		Assert.Equal("In Use", Overlay(Cells("inventoryScreen", "Batwing")[0]));
		Play("tap " + Cells("inventoryScreen", "Batwing")[0] + "\nwait 1");
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("Zomons for"));
	}

	[Fact]
	public void EvolveNeedsADuplicateToAddAndEnoughAddedToEvolve()
	{
		PlayRicherFirstGame();
		Play("call Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 2\ncall enhanceScreen EnhanceScreen.PremiumEnhance\nwait 1\ncall popup Popup.LeftButtonPressed\nwait 3");
		Play("call Zomon Zomon.Back\nwait 2\ncall Zomon Zomon.ShowEvolve\nwait 2");
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 2\ncall Zomon Zomon.ShowEvolveAddZomons\nwait 1");

		// The account has only one Rockbeetle, so there is no duplicate to add.
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: No Zomons to add!", Commands.Screen());

		Play("call popup Popup.RightButtonPressed\nwait 1\ncall evolveScreen EvolveScreen.Evolve\nwait 3");

		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Evolve Failed", Commands.Screen());
		// The failed evolve leaves Rockbeetle at evolution 0.
		Assert.Equal(0, Creature("Rockbeetle").evolution);
	}

	[Fact]
	public void CharmNeedsFreeCopiesAndGoldAndRefusesAFinalRune()
	{
		UseSeed(seed => {
			seed["new_account"]["soft_coins"] = 100;
			// Five runes; the gold is set low enough that a charm is refused.
			seed["new_account"]["runes"] = new JsonArray(4, 4, 4, 4, 6);
		});
		PlayFirstGame();
		Play("call Zomon Zomon.ShowCharm\nwait 2\ncall Zomon Zomon.ShowCharmRuneInventoryForTarget\nwait 2");

		// The Draco++ cell carries a line ending in "Final Evolution", and that cell offers no
		// further charm.
		Assert.Contains(Commands.Screen(), line => line.StartsWith(Cells("runeInventoryScreen", "Draco++")[0].Trim('"')) && line.EndsWith(": Final\\nEvolution"));

		Play("tap " + Cells("runeInventoryScreen", "Draco")[0] + "\nwait 1\ntap runeInventoryScreen/runePopup/Button\nwait 2\ncall charmScreen CharmScreen.Charm\nwait 1");

		// 100 gold does not cover the charm, so a popup refuses it.
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Not enough money", Commands.Screen());

		Play("call popup Popup.LeftButtonPressed\nwait 1\ncall Zomon Zomon.ShowEngrave\nwait 2\ncall inventoryScreen InventoryScreen.SortMenuOption 9\nwait 1");
		Play("tap " + Cells("inventoryScreen", "Rockbeetle")[0] + "\nwait 2\ncall engraveScreen EngraveScreen.SelectRuneSlot 1\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Draco")[0] + "\nwait 1\ncall popup Popup.RightButtonPressed\nwait 3");
		Play("call Zomon Zomon.ShowCharm\nwait 2\ncall Zomon Zomon.ShowCharmRuneInventoryForTarget\nwait 2");
		Play("tap " + Cells("runeInventoryScreen", "Draco")[0] + "\nwait 1\ntap runeInventoryScreen/runePopup/Button\nwait 2");

		// Once one Draco is engraved on Rockbeetle, charming a Draco reports one missing, so the
		// engraved copy is not counted as free.
		Assert.Contains("Zomon/charmScreen/missingModeWidgets/missingTextLabel: 1 Draco runes missing!", Commands.Screen());
	}
}
