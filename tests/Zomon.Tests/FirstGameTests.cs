using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Example;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>
/// The start as the program runs it: the example's scenes, its sample command file
/// example/first-game.txt and the server stand-in started in-process on a free port.
/// </summary>
public class FirstGameTests : IDisposable
{
	readonly WebApplication server = Server.GameServer.Start(0);
	readonly string dataFolder = Path.Combine(Path.GetTempPath(), "firstgame-" + Guid.NewGuid().ToString("N"));
	readonly StringWriter output = new StringWriter();
	readonly Action<LogType, string> previousSink = EngineHost.LogSink;

	public void Dispose()
	{
		EngineHost.Reset();
		ForgetPlayer();
		EngineHost.LogSink = previousSink;
		server.StopAsync().Wait();
		if (Directory.Exists(dataFolder))
			Directory.Delete(dataFolder, true);
	}

	// The player's creatures and teams are statics of the game: a new process (or a later test)
	// starts without them.
	internal static void ForgetPlayer()
	{
		Player.Inventory = new Dictionary<long, CreatureInstance>();
		Player.RuneInventory = new Dictionary<long, RuneInstance>();
		Player.DiceInventory = new Dictionary<string, DiceInstance>();
		Player.ItemInventory = new Dictionary<string, ItemInstance>();
		Player.Teams = new Team[5];
	}

	// A new start of the program on the test's data folder.
	Commands Start(WebApplication against)
	{
		EngineHost.Reset();
		ForgetPlayer();
		EngineHost.LogSink = (type, line) => output.WriteLine("[" + type + "] " + line);
		Scenes.Register(new Example.Settings { ServerUrl = against.Urls.First(), DataFolder = dataFolder });
		EngineHost.LoadScene(Scenes.Loader);
		return new Commands(output);
	}

	void PlayFirstGame([CallerFilePath] string here = null)
	{
		using (StreamReader commands = new StreamReader(Path.Combine(Path.GetDirectoryName(here), "..", "..", "example", "first-game.txt")))
			Start(server).Run(commands);
	}

	[Fact]
	public void NewGuestPicksTheWaterTeamAndTheGameStartsWithIt()
	{
		PlayFirstGame();

		JsonNode newAccount = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))["new_account"];
		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Sharkellion", output.ToString());
		Assert.Equal("Sharkellion", Player.Inventory[Player.Teams[0].members[0]].Creature.name);
		Assert.StartsWith((string)newAccount["name"], Player.Name);
		Assert.Contains("Zomon/topBar/playerNameLabel: " + Player.Name, Commands.Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: " + (int)newAccount["hard_coins"], Commands.Screen());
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
		WebApplication otherServer = Server.GameServer.Start(0);
		try {
			Start(otherServer).Execute("wait 3");

			Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Your user account is not valid or no longer exists", Commands.Screen());
			Assert.Equal("ask", PlayerPrefs.GetString("connection"));
		}
		finally {
			otherServer.StopAsync().Wait();
		}
	}
}
