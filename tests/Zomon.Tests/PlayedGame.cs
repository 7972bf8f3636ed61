using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Example;
using Microsoft.AspNetCore.Builder;
using UnityEngine;

/// <summary>
/// The program as a player runs it: the example's scenes and commands against the server stand-in
/// started in-process on a free port, on a data folder of the test's own.
/// </summary>
public abstract class PlayedGame : IDisposable
{
	protected WebApplication server = Server.GameServer.Start(0);
	protected readonly string dataFolder = Path.Combine(Path.GetTempPath(), "playedgame-" + Guid.NewGuid().ToString("N"));
	protected readonly StringWriter output = new StringWriter();
	protected Commands commands;
	readonly Action<LogType, string> previousSink = EngineHost.LogSink;
	readonly string previousFacebookToken = FB.TestToken, previousFacebookFriends = FB.TestFriends;

	// The Facebook identity that a test signs in, and its settings, are not the next test's.
	public virtual void Dispose()
	{
		FB.Logout();
		FB.TestToken = previousFacebookToken;
		FB.TestFriends = previousFacebookFriends;
		EngineHost.Reset();
		ForgetPlayer();
		EngineHost.LogSink = previousSink;
		server.StopAsync().Wait();
		if (Directory.Exists(dataFolder))
			Directory.Delete(dataFolder, true);
	}

	protected static JsonObject Seed()
	{
		return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))).AsObject();
	}

	/// <summary>Replaces the server by one whose seed data is changed first (e.g. a richer new account).</summary>
	protected void UseSeed(Action<JsonObject> change)
	{
		JsonObject seed = Seed();
		change(seed);
		Directory.CreateDirectory(dataFolder);
		string path = Path.Combine(dataFolder, "seed.json");
		File.WriteAllText(path, seed.ToJsonString());
		server.StopAsync().Wait();
		server = Server.GameServer.Start(0, path);
	}

	// The player's creatures and teams, and the coliseum and its shop last read, are statics of the game: a new
	// process (or a later test) starts without them.
	internal static void ForgetPlayer()
	{
		Player.Inventory = new Dictionary<long, CreatureInstance>();
		Player.RuneInventory = new Dictionary<long, RuneInstance>();
		Player.DiceInventory = new Dictionary<string, DiceInstance>();
		Player.ItemInventory = new Dictionary<string, ItemInstance>();
		Player.Teams = new Team[5];
		Coliseum.Instance = null;
		Player.coliseumShopResetDate = default(DateTime);
		Player.coliseumShopExpired = false;
	}

	/// <summary>A new start of the program on the test's data folder (or another one, e.g. a second player's).</summary>
	protected Commands Start(WebApplication against, string folder = null)
	{
		EngineHost.Reset();
		ForgetPlayer();
		EngineHost.LogSink = (type, line) => output.WriteLine("[" + type + "] " + line);
		Scenes.Register(new Example.Settings { ServerUrl = against.Urls.First(), DataFolder = folder ?? dataFolder });
		EngineHost.LoadScene(Scenes.Loader);
		return commands = new Commands(output);
	}

	/// <summary>The sample example/first-game.txt from a new start: a new guest with the Water team.</summary>
	protected void PlayFirstGame([CallerFilePath] string here = null)
	{
		using (StreamReader sample = new StreamReader(Path.Combine(Path.GetDirectoryName(here), "..", "..", "example", "first-game.txt")))
			Start(server).Run(sample);
	}

	/// <summary>Example commands, one per line, in the running program.</summary>
	protected void Play(string lines)
	{
		commands.Run(new StringReader(lines));
	}
}
