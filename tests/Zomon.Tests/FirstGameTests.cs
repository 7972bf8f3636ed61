using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Example;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>
/// The start as the program runs it: the example's scenes, the sample command file
/// example/first-game.txt, and the server stand-in started in-process on a free port.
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
		EngineHost.LogSink = previousSink;
		server.StopAsync().Wait();
		if (Directory.Exists(dataFolder))
			Directory.Delete(dataFolder, true);
	}

	// A fresh engine, as a new start of the program on this data folder.
	Commands Start()
	{
		EngineHost.Reset();
		EngineHost.LogSink = (type, line) => output.WriteLine("[" + type + "] " + line);
		Scenes.Register(new Settings { ServerUrl = server.Urls.First(), DataFolder = dataFolder });
		EngineHost.LoadScene(Scenes.Loader);
		return new Commands(output);
	}

	static string SampleFile([CallerFilePath] string here = null)
	{
		return Path.Combine(Path.GetDirectoryName(here), "..", "..", "example", "first-game.txt");
	}

	[Fact]
	public void FirstGame_GuestPicksWaterTeam_GameShowsLeaderNameAndCoins()
	{
		using (StreamReader commands = new StreamReader(SampleFile()))
			Start().Run(commands);

		List<string> screen = Commands.Screen();
		Assert.Equal("Sharkellion", Player.Inventory[Player.Teams[0].members[0]].Creature.name);
		Assert.Contains("Zomon/topBar/playerNameLabel: " + Player.Name, screen);
		Assert.Contains("Zomon/topBar/goldLabel: " + Player.SoftCoins.ToString("n0"), screen);
		Assert.False(string.IsNullOrEmpty(Player.Name));
	}

	[Fact]
	public void NextStart_StoredGuestToken_SignsInWithoutTheChoice()
	{
		using (StreamReader commands = new StreamReader(SampleFile()))
			Start().Run(commands);
		string name = Player.Name;

		Start().Execute("wait 3");

		Assert.Equal("guest", PlayerPrefs.GetString("connection"));
		Assert.Contains("Zomon/topBar/playerNameLabel: " + name, Commands.Screen());
	}
}
