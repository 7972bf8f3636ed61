using System.Text.Json.Nodes;
using Example;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>
/// The start as the program runs it: the example's scenes, its sample command file
/// example/first-game.txt and the server stand-in started in-process on a free port.
/// </summary>
public class FirstGameTests : PlayedGame
{
	[Fact]
	public void NewGuestPicksTheWaterTeamAndTheGameStartsWithIt()
	{
		PlayFirstGame();

		JsonNode newAccount = Seed()["new_account"];
		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Sharkellion", output.ToString());
		Assert.Equal("Sharkellion", Player.Inventory[Player.Teams[0].members[0]].Creature.name);
		Assert.StartsWith((string)newAccount["name"], Player.Name);
		Assert.Contains("Zomon/topBar/playerNameLabel: " + Player.Name, Commands.Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: " + (int)newAccount["hard_coins"], Commands.Screen());
		// The stored connection mode "guest" is what lets the next start skip the sign-in choice.
		Assert.Equal("guest", PlayerPrefs.GetString("connection"));
	}

	[Fact]
	public void NextStartSignsInWithTheStoredGuestTokenWithoutTheChoice()
	{
		PlayFirstGame();

		Start(server).Execute("wait 3");

		Assert.Contains("Zomon/topBar/playerNameLabel: " + Player.Name, Commands.Screen());
		Assert.Equal("Sharkellion", Player.Inventory[Player.Teams[0].members[0]].Creature.name);
	}

	[Fact]
	public void NextStartWithATokenTheServerNoLongerKnowsSaysSoAndAsksAgain()
	{
		PlayFirstGame();
		// A fresh server on a free port has never seen the token the first game stored, so the
		// restart is refused.
		WebApplication otherServer = Server.GameServer.Start(0);
		try {
			Start(otherServer).Execute("wait 3");

			Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Your user account is not valid or no longer exists", Commands.Screen());
			Assert.Equal("ask", PlayerPrefs.GetString("connection"));
		}
		finally {
			// Stopped in finally so a failed assertion does not leave the second server running.
			otherServer.StopAsync().Wait();
		}
	}
}
