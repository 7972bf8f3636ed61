/*
 * Exercises Message end to end against the loopback listener. It covers how a successful answer
 * fills Player and static tables before MessageSent fires. It covers how the object builder maps
 * snake_case fields, enum codes, epoch seconds and nested objects onto game types. It also covers
 * how failures pass through MessageFailed, the message's own Error, the connection-error report,
 * or retries. Captured log lines are the signal for paths that leave no other trace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Requests sent through Message against the loopback listener of LoopbackGame.
/// </summary>
public class MessageTests : LoopbackGame
{
	readonly List<string> logLines = new List<string>();

	public MessageTests()
	{
		// Replaces the silent sink set by the base constructor, which runs first, so every engine
		// log line can be searched by Logged.
		EngineHost.LogSink = (type, line) => { lock (logLines) logLines.Add(line); };
	}

	int Count(string name)
	{
		lock (requests) return requests.FindAll(r => r.StartsWith(name + " ")).Count;
	}

	bool Logged(string text)
	{
		lock (logLines) return logLines.Exists(l => l.Contains(text));
	}

	[Fact]
	public void RequestFillsPlayerThenRunsSuccessThenRaisesMessageSent()
	{
		// Only get_tables receives the player block and a two-row zomons_xp table. Its
		// maintenance_in of null must clear the Player.Maintenance value set below.
		answer = name => name != "get_tables" ? (200, "{}") : (200,
			"{\"player\": {\"name\": \"Tester\", \"id\": 42, \"level\": 7, \"soft_coins\": 1234, \"in_tutorial\": true," +
			" \"pvp_season_expires_in\": 3600, \"maintenance_in\": null, \"data_version\": \"v9\"}," +
			" \"zomons_xp\": {\"version\": 2, \"fields\": [\"level\", \"xp\"], \"rows\": [[1, 0], [2, 100]]}}");
		Player.XP = 55;
		Player.Maintenance = DateTime.Now;
		ZomonXp.byLevel.Clear();
		// tablesAtSent records the table size inside the handler, which proves the table was built
		// before MessageSent fired.
		int sent = 0, tablesAtSent = -1;
		GetTables message = new GetTables();
		message.blockGUI = true;
		message.MessageSent += () => { sent++; tablesAtSent = ZomonXp.byLevel.Count; };

		message.Send();
		// With blockGUI set, the blocking overlay is already shown when Send returns.
		Assert.True(Zomon.LoadingOverlay.blockingWidget.activeSelf);
		RunUntil(() => sent == 1);

		// The prefix includes the bearer token given to OAuth2Client.Reopen in the base
		// constructor.
		Assert.Equal(1, Count("get_tables Bearer token-1"));
		Assert.Equal(2, tablesAtSent); // Success built the table (and saw no "player" table) before MessageSent
		Assert.Equal(100, ZomonXp.byLevel[2].accXp);
		Assert.Equal("Tester", Player.Name);
		Assert.Equal(42, Player.ID);
		Assert.Equal(7, Player.Level);
		Assert.Equal(1234, Player.SoftCoins);
		Assert.True(Player.InTutorial);
		Assert.Equal(55, Player.XP); // absent from the block: kept
		Assert.Null(Player.Maintenance);
		// pvp_season_expires_in counts seconds from now: 3600 gives an expiry just under an hour
		// away, allowing for the time spent waiting.
		Assert.InRange((Player.PVPSeasonExpirationTime - DateTime.Now).TotalSeconds, 3500, 3600);
		Assert.Equal("v9", Message.DataVersionInServer);

		// The same instance sent again, now without applying the player block
		answer = name => (200, "{\"player\": {\"level\": 8}}");
		// With doNotUpdatePlayerData set, the level 8 in the answer is ignored and the level stays
		// at 7.
		message.doNotUpdatePlayerData = true;
		message.Send();
		RunUntil(() => sent == 2);
		Assert.Equal(7, Player.Level);
		// The frames let the overlay go away. The absence of "LockGUI() not called" shows each
		// unlock had a matching lock.
		EngineHost.RunFrames(15);
		Assert.False(Zomon.LoadingOverlay.blockingWidget.activeSelf);
		Assert.False(Logged("LockGUI() not called"));
	}

	[Fact]
	public void BuildObjectsDecodesTableRowsEnumsDatesAndNestedObjects()
	{
		List<Creature> creatures = Message.BuildObjects<Creature>(
			new List<string> { "id", "first_type", "second_type", "rarity", "team_cost" },
			new List<object> { new List<object> { 5L, "F", "W", "SL", 12L } });
		Assert.Equal(Creature.Type.FIRE, creatures[0].firstType);
		Assert.Equal(Creature.Type.WATER, creatures[0].secondType);
		Assert.Equal(Creature.Rarity.SLEGENDARY, creatures[0].rarity);
		Assert.Equal(12, creatures[0].teamCost);
		Assert.Equal(2, creatures[0].maxEvolve); // absent: initialiser kept

		List<CreatureInstance> instances = Message.BuildObjects<CreatureInstance>(
			new List<string> { "id", "zomon_id", "created_at" },
			new List<object> { new List<object> { 9000000000L, 5L, 86400L } });
		Assert.Equal(9000000000L, instances[0].id);
		Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), instances[0].createdAt.ToUniversalTime());
		Assert.Equal(-1, instances[0].currentHealth);

		EventInfo info = (EventInfo)MiniJSONBuild<EventInfo>(
			"{\"expires_in\": 60, \"mvp_points\": 1.5, \"boss_fight\": {\"boss_zomon_id\": 3, \"first_type\": \"D\"}," +
			" \"fighters\": [{\"user_id\": 4, \"player_type\": \"ALLY\", \"last_connection\": null, \"inventory\":" +
			" {\"zomon_instances\": {\"fields\": [\"id\"], \"rows\": [[77]]}}}], \"unknown_key\": 1}");
		Assert.InRange((info.expiresIn - DateTime.Now).TotalSeconds, 55, 60);
		Assert.Equal(1.5f, info.mvpPoints);
		Assert.Equal(DungeonInfo.Type.DARKNESS, info.bossFight.firstType);
		Assert.Equal(User.Type.ALLY, info.fighters[0].playerType);
		Assert.Null(info.fighters[0].lastConnection);
		Assert.Equal(77, info.fighters[0].inventory.CreatureInstances[0].id);

		BattleStatus status = (BattleStatus)MiniJSONBuild<BattleStatus>(
			"{\"step_type\": \"SKILL\", \"skill_info\": {\"source_zomon\": \"e1\", \"fx\": [{\"zomons\": [\"p0\", 8], \"duration\": 2}]}," +
			" \"player_team\": {\"attack\": [1, 2, 3, 4, 5], \"engraved_runes\": [[1], [2, 3]]}}");
		Assert.Equal(BattleStatus.StepType.SKILL, status.stepType);
		Assert.Equal(SourceZomon.ENEMY_1, status.skillInfo.sourceZomon);
		Assert.Equal(new[] { SourceZomon.PLAYER_LEADER, SourceZomon.ENEMY_3 }, status.skillInfo.fx[0].zomons);
		Assert.Equal(3, status.playerTeam.attack[2]);
		Assert.Equal(3, status.playerTeam.engravedRunes[1][1]);
		// damageMultiplier is absent from the block, so it keeps its default of 100 at index 0.
		Assert.Equal(100, status.playerTeam.damageMultiplier[0]);

		Machine.Winner winner = Message.BuildObjects<Machine.Winner>(new List<object> {
			new Dictionary<string, object> { { "zomon_id", 3L }, { "elapsed", 30L } } })[0];
		Assert.InRange((DateTime.Now - winner.elapsed).TotalSeconds, 30, 35);

		RankRewards.Entry entry = Message.BuildObjects<RankRewards.Entry>(
			new List<string> { "rank_initial", "other_rewards" },
			new List<object> { new List<object> { 1L, new List<object> { "soft_coins/50" } } })[0];
		Assert.Equal(Prize.Type.SOFT_COINS, entry.otherRewards[0].type);
		Assert.Equal(50, entry.otherRewards[0].count);

		// Serialize turns enums back into the codes the server uses.
		Assert.Equal("BM", Message.Serialize(Item.Type.BALL_M));
		Assert.Equal("F", Message.Serialize(Dice.Type.FIRE));
		Assert.Equal("pvp_coins", Message.Serialize<Goodie.GoodieCurrency>(Goodie.GoodieCurrency.PVP_COINS));
	}

	static object MiniJSONBuild<T>(string json)
	{
		// Parses with MiniJSON into the dictionary form that server answers take, then builds a
		// single object from it.
		return Message.BuildObject<T>((Dictionary<string, object>)MiniJSON.Json.Deserialize(json));
	}

	[Theory]
	[InlineData(404, "", false, false)]                      // Error handles it (PickGacha swallows 404)
	[InlineData(500, "", true, false)]                       // MessageFailed handles it: Error and the dialog skipped
	[InlineData(500, "", false, true)]                       // nobody handles it: connection error
	[InlineData(200, "{\"error\": \"not_now\"}", false, true)] // game-level error in the body, same path
	public void ServerErrorGoesToMessageFailedThenErrorThenConnectionError(int status, string body, bool handlerResult, bool connectionError)
	{
		answer = name => (status, body);
		string failedWith = null;
		bool sent = false;
		PickGacha message = new PickGacha(1);
		message.MessageFailed += error => { failedWith = error; return handlerResult; };
		message.MessageSent += () => sent = true;

		message.Send();
		RunUntil(() => failedWith != null);
		EngineHost.RunFrames(2);

		// The failure string is the game error code for a 200 body, and the HTTP status line
		// otherwise.
		Assert.Equal(status == 200 ? "not_now" : status == 404 ? "404 Not Found" : "500 Internal Server Error", failedWith);
		Assert.False(sent);
		// Only an unhandled 404 reaches PickGacha's own Error, which logs it as not supported
		// instead of reporting a connection error.
		Assert.Equal(status == 404 && !handlerResult, Logged("PickGacha message not supported"));
		Assert.Equal(connectionError, Logged("Connection error reported: " + failedWith));
	}

	[Fact]
	public void ConnectionFailureIsRetriedThenHandedToReachedMaxConnectionRetries()
	{
		// Status 0 makes every get_tables answer break off midway.
		answer = name => name == "get_tables" ? (0, null) : (200, "{}");
		GetTables message = new GetTables();
		message.blockGUI = true;
		bool failed = false, sent = false;
		message.MessageFailed += error => failed = true;
		message.MessageSent += () => sent = true;

		message.Send();
		RunUntil(() => Logged("[LockGUI] Reset"), 600); // ReachedMaxConnectionRetries resets the overlay

		// Four requests in all: the first send and three retries. After that
		// ReachedMaxConnectionRetries takes over without calling MessageFailed.
		Assert.Equal(4, Count("get_tables"));
		Assert.False(failed);
		Assert.False(Logged("Connection error reported"));

		// The retry dialog sends the same instance again
		answer = name => (200, "{}");
		// Sending the same instance again still works after its retries ran out, so the count
		// rises to five.
		message.Send();
		RunUntil(() => sent);
		Assert.Equal(5, Count("get_tables"));
		Assert.False(Logged("LockGUI() not called"));
	}
}
