using System.Linq;
using System.Text.Json.Nodes;
using Example;
using UnityEngine;
using Xunit;

/// <summary>Screens as the player moves between them, through the example's scenes and the server stand-in.</summary>
public class NavigationTests : PlayedGame
{
	[Fact]
	public void TheFirstScreenAfterSignInOpensByItself()
	{
		Start(server);
		// Signs in as guest, picks the first startup team and creates the user, without the later
		// steps of PlayFirstGame.
		Play("wait 3\ncall Zomon Zomon.ConnectAsGuest\nwait 1\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 0\nwait 1\n"
			+ "call Zomon Zomon.CreateNewUser\nwait 3");

		Assert.Equal(Zomon.Screen.ZOMONS, Zomon.CurrentScreen);
		Assert.Contains("Zomon/hintsScroller/sampleTextObject(Clone): Use this screen to edit and improve your team", Commands.Screen());
		// The "Connecting..." text must be gone once the first screen has opened.
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("Connecting..."));
	}

	[Fact]
	public void AScreenShownASecondTimeShowsAgain()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 2\ntap mainMenuToggle/Zomons\nwait 2\ntap mainMenuToggle/Quest\nwait 2");

		Assert.Equal(Zomon.Screen.QUESTS, Zomon.CurrentScreen);
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/mapRoot/contentDungeons/dungeon_1/") && line.EndsWith(": Misty Shore"));
	}

	[Fact]
	public void BackFromTheFigureViewerShowsTheStartupTeamsAgain()
	{
		Start(server);
		Play("wait 3\ncall Zomon Zomon.ConnectAsGuest\nwait 1\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 0\nwait 1\n"
			+ "call Zomon Zomon.FigureViewerBackButtonPressed\nwait 1\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 2\nwait 1");

		// A log line starting with "!" would mean the second SelectTeam call found no active
		// controller after going back.
		Assert.DoesNotContain("! no active SelectStartupTeam", output.ToString());
		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Wolfnidas", Commands.Screen());
	}

	[Fact]
	public void ADieBeyondTheFirstRowOfTheDiceInventoryCanBeTapped()
	{
		// Gives the water startup team two of every die in the dice table, so the inventory has
		// enough entries to fill more than one row.
		UseSeed(seed => {
			JsonObject dice = new JsonObject();
			foreach (JsonArray row in seed["tables"]["dice"]["rows"].AsArray())
				dice[(string)row[0]] = 2;
			seed["startup_teams"]["W"]["dice"] = dice;
		});
		PlayFirstGame();
		// The arguments pick team 0 and die slot 1, the slot the tapped die should fill.
		Play("call Zomon Zomon.SelectTeamDice 0 1\nwait 2");

		// The third row's label: "Zomon/diceInventoryScreen/Viewport/contents/Cell 10: 10/prefab(Clone)/Label: <die>"
		string label = Commands.Screen().First(line => line.Contains("/Cell 10: 10/prefab(Clone)/Label: "));
		Play("tap \"Cell 10: 10/prefab(Clone)\"\nwait 2");

		// The text after "Label: " is the die name shown in the cell. It must match the die now in
		// slot 1 of team 0.
		Assert.Equal(label.Substring(label.IndexOf(": ", label.IndexOf("Label")) + 2), Dice.byCode[Player.Teams[0].dice[1]].name);
	}

	[Fact]
	public void AnInventoryFilterLeavesTheFilteredOutCellsInactive()
	{
		PlayFirstGame();
		// Filter option 1 is applied, then the screen is left and reopened, so the filter must
		// still hold when it shows again.
		Play("call Zomon Zomon.ShowEnhance\nwait 2\ncall inventoryScreen InventoryScreen.FilterMenuOption 1\nwait 2\n"
			+ "tap mainMenuToggle/Quest\nwait 2\ncall Zomon Zomon.ShowEnhance\nwait 2");

		string[] shown = Commands.Screen().Where(line => line.StartsWith("Zomon/inventoryScreen/Viewport/contents/")).ToArray();
		int water = Player.Inventory.Values.Count(z => z.Creature.firstType == Creature.Type.WATER);
		// Makes sure the filter has something to remove: at least one water zomon and at least one
		// of another type.
		Assert.InRange(water, 1, Player.Inventory.Count - 1);
		// Path segment 4 is the cell name, so the number of distinct cells shown must equal the
		// number of water zomons.
		Assert.Equal(water, shown.Select(line => line.Split('/')[4]).Distinct().Count());
	}
}
