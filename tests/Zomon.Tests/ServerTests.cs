/*
 * Boots the example client once per test against an in-process game server on a free port, with a
 * fresh temporary data folder. It then checks that a guest sign-in, followed by the tables and
 * inventory requests, fills the client's statics to match seed.json. The constructor drives the
 * Loader scene until the client singletons exist. Dispose clears the player statics, resets the
 * engine host and restores the previous log sink, then stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>
/// The client's own request classes against the server stand-in started in-process on a free
/// port, after the example's Loader scene has downloaded the bundles and loaded the main scene.
/// </summary>
public class ServerTests : IDisposable
{
	readonly WebApplication server = Server.GameServer.Start(0);
	readonly string dataFolder = Path.Combine(Path.GetTempPath(), "servertests-" + Guid.NewGuid().ToString("N"));
	readonly Action<LogType, string> previousSink = EngineHost.LogSink;
	readonly JsonNode seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

	public ServerTests()
	{
		EngineHost.Reset();
		// Engine log lines are dropped for these tests; the sink saved in previousSink is put back
		// in Dispose.
		EngineHost.LogSink = (type, line) => { };
		Example.Scenes.Register(new Example.Settings { ServerUrl = server.Urls.First(), DataFolder = dataFolder });
		EngineHost.LoadScene(Example.Scenes.Loader);
		// Pumps frames until the Loader scene has created both the game instance and its OAuth2
		// client, which the test reads at once, then runs two more frames before any test starts.
		LoopbackGame.RunUntil(() => Zomon.Instance != null && Zomon.OAuth2Client != null);
		EngineHost.RunFrames(2);
	}

	public void Dispose()
	{
		PlayedGame.ForgetPlayer();
		EngineHost.Reset();
		EngineHost.LogSink = previousSink;
		server.StopAsync().Wait();
		if (Directory.Exists(dataFolder))
			Directory.Delete(dataFolder, true);
	}

	[Fact]
	public void NewGuestLoadsTheTablesAndGetsTheStartupTeamOfItsType()
	{
		OAuth2Client client = Zomon.OAuth2Client;
		client.AssertionTypeURI = "urn:localuser";
		client.AssertionData = new Dictionary<string, object> { { "type", "F" }, { "client_version", Message.ClientAPIVersion } };
		client.Flow = OAuth2Client.FlowType.AssertionGrant;
		bool answered = false;
		// Login is asynchronous: the callback only sets a flag, and RunUntil pumps frames until it
		// is set whether or not the sign-in failed, so the assert reports ErrorDescription on
		// failure.
		client.Login(sender => answered = true);
		LoopbackGame.RunUntil(() => answered);
		Assert.True(client.Connected, client.ErrorDescription);

		int sent = 0;
		// Requests go one after another, each waiting for its own callback, so the inventory is
		// read only once the tables are in.
		new GetTables().Send(() => sent++);
		LoopbackGame.RunUntil(() => sent == 1);
		new GetInventory().Send(() => sent++);
		LoopbackGame.RunUntil(() => sent == 2);

		JsonNode team = seed["startup_teams"]["F"];
		// The first entry of the seed's team array is an index into its zomons list: with team [2,
		// ...] and zomons [a, b, c] the leader is c.
		int leaderZomon = (int)team["zomons"][(int)team["team"][0]];
		Assert.Equal(seed["tables"]["zomons"]["rows"].AsArray().Count, Creature.byId.Count);
		Assert.True(GameVar.Instance.energyPerSecond > 0);
		Assert.Equal(team["zomons"].AsArray().Count, Player.Inventory.Count);
		Assert.Equal(leaderZomon, Player.Inventory[Player.Teams[0].members[0]].zomonId);
		Assert.True(Player.DiceInventory.ContainsKey(Player.Teams[0].dice[0]));
		Assert.StartsWith((string)seed["new_account"]["name"], Player.Name);
		Assert.False(GetInventory.Pending);
	}
}
