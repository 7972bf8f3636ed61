/*
 * Plays League, Coliseum, allies, chat, gifts, mailbox, daily rewards and daily missions through
 * text commands, checking lines of the screen dump and the player statics after each step. Several
 * tests play two accounts on one data folder. They rename the saved player prefs aside, start a
 * new guest, and later restore the file and restart. Battles are made predictable by rewriting die
 * faces in the seed so chosen dice never hit. They are played by pressing the roll button until a
 * result frame appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 47-57 played from the start: League, Coliseum, friends and allies, instant messages, gifts,
/// mailbox, daily rewards and daily missions; then the rules they rest on.
/// </summary>
public class SocialJobsTests : PlayedGame
{
	/// <summary>
	/// Prefixes of popup message and daily rewards nodes in the screen dump.
	/// </summary>
	const string Message = "Zomon/popup/FrameRoot/Frame/Message/";
	const string Rewards = "Zomon/popup/FrameRoot/Frame/DailyRewards/Layout/";

	// The player of this data folder leaves it: the next start is another player's (another data folder).
	void SetPlayerAside(string name)
	{
		string prefs = Path.Combine(dataFolder, "playerprefs.json");
		// Renaming the prefs file leaves no saved account in the folder, so the next PlayFirstGame
		// signs up a new guest; the suffix lets TakePlayerBack find the file again.
		File.Move(prefs, prefs + "." + name);
	}

	void TakePlayerBack(string name)
	{
		string prefs = Path.Combine(dataFolder, "playerprefs.json");
		// The current account's prefs are discarded (File.Delete does nothing if the file is
		// absent), the saved ones are moved back, and the program restarts on them with a wait for
		// the sign-in.
		File.Delete(prefs);
		File.Move(prefs + "." + name, prefs);
		Start(server).Execute("wait 3");
	}

	static string Screen()
	{
		// Joined into one string so Contains checks both whole lines and fragments of them.
		return string.Join("\n", Commands.Screen());
	}

	static string Field(string screen, string path)
	{
		// Returns the value after "path: " on the first matching line, without a trailing carriage
		// return: for "A/B: 5" and path "A/B" it gives "5". Returns null when no line matches.
		foreach (string line in screen.Split('\n'))
			if (line.StartsWith(path + ": "))
				return line.Substring(path.Length + 2).TrimEnd('\r');
		return null;
	}

	[Fact]
	public void LeagueShowsRivalsRefreshesThemForJewelsAndRefusesATeamWithoutDice()
	{
		PlayFirstGame();

		Play("tap mainMenuToggle/League\nwait 3");
		string screen = Screen();
		Assert.Contains("Zomon/pvpScreen/leagueTitleLabel: Season 1", screen);
		Assert.Contains("Zomon/pvpScreen/battlesLabel: 5/5", screen);
		Assert.Contains("Zomon/pvpScreen/playerRankFrame/Label: 20", screen);
		Assert.Contains("Zomon/pvpScreen/teamScroller/Teams/Team 0/Team Slot 0/Level: Lv.1", screen);
		// The three foe cells carry duplicate suffixes: "PVP Foe", "PVP Foe (1)", "PVP Foe (2)";
		// each must show a level.
		for (int foe = 0; foe < 3; foe++)
			Assert.Contains("Zomon/pvpScreen/Bottom/Contents/Inside/PVP Foe" + (foe == 0 ? "" : " (" + foe + ")") + "/Slot/Level: Lv.", screen);

		// Refreshing rivals asks first; after accepting, the top bar shows 90 jewels and the foe
		// list is drawn again.
		Play("call pvpScreen PVPScreen.RefreshButtonPressed\nwait 1");
		Assert.Contains(Message + "Title: Refresh rivals list", Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 3");
		Assert.Contains("Zomon/topBar/jewelsLabel: 90", Screen());
		Assert.Contains("Zomon/pvpScreen/Bottom/Contents/Inside/PVP Foe (2)/Label: ", Screen());

		// The second team page holds no dice.
		Play("tap \"pvpScreen/teamScroller/Right Arrow\"\nwait 2\ncall pvpScreen PVPScreen.FightButtonPressed 0\nwait 1");
		Assert.Contains(Message + "Title: No dice!", Screen());
	}

	[Fact]
	public void LeagueRewardTablesAndRulesShowAndTheLeaderboardWaitsForLegendRank()
	{
		PlayFirstGame();

		// At rank 20 the player is not a legend, so the leaderboard stays closed while the rewards
		// and rules screens open.
		Play("tap mainMenuToggle/League\nwait 3\ncall pvpScreen PVPScreen.LeaderboardsButtonPressed\nwait 1");
		Assert.Contains(Message + "Title: Not reached yet!", Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1\ncall pvpScreen PVPScreen.RewardsButtonPressed\nwait 2");
		Assert.Contains("Zomon/pvpRewardsScreen/dailyRewardsTitle: Rank 20 daily:", Screen());
		Play("call Zomon Zomon.Back\nwait 2\ncall pvpScreen PVPScreen.LeagueRulesButtonPressed\nwait 2");
		Assert.Contains("Zomon/helpContentsScreen/topicTitle: League", Screen());
	}

	[Fact]
	public void LegendRankOfThePlayerIsItsLeaderboardPlaceOnTies()
	{
		// Start rank 0 makes each new account a legend at once; two accounts are made so the
		// second ties with the first.
		UseSeed(seed => seed["league"]["start_rank"] = 0);
		PlayFirstGame();
		SetPlayerAside("first");
		PlayFirstGame();

		Play("tap mainMenuToggle/League\nwait 3");
		string legend = Field(Screen(), "Zomon/pvpScreen/playerRankFrame/Legend Rank");
		Play("call pvpScreen PVPScreen.LeaderboardsButtonPressed\nwait 3");
		var board = Commands.Screen();
		// The Position row is the second line above the player's name row in the dump; if the name
		// is missing, IndexOf gives -1 and the indexing throws.
		int line = board.IndexOf("Zomon/pvpLeaderboardsScreen/contents/rankLinePrefab(Clone)/Line/Player: " + Player.Name);

		// Both new legends have the same score; the second is placed after the first.
		Assert.Equal("Zomon/pvpLeaderboardsScreen/contents/rankLinePrefab(Clone)/Line/Position: 4", board[line - 2]);
		Assert.Equal("Legend rank 4", legend);
		Assert.Contains("Zomon/pvpLeaderboardsScreen/dailyRewardsTitle: Legend rank 4 daily:", board);
	}

	[Fact]
	public void AfterTheSeasonEndsItsRewardsAreClaimedAndTheNextSeasonOpens()
	{
		// A two-second season is over by the time the 2.5-second sleep ends, so the restart meets
		// a finished season.
		UseSeed(seed => seed["league"]["length_seconds"] = 2);
		PlayFirstGame();
		Thread.Sleep(2500);

		Start(server).Execute("wait 3");
		Play("tap mainMenuToggle/League\nwait 3");
		// Entering the League shows the season rewards first. After they are claimed and the
		// League is reopened, gold is 6,000 and the season title shows with no construction
		// notice.
		Assert.Contains("Zomon/popup/FrameRoot/Frame/PVPRewards/Layout/Info/Gold: 1,000", Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3\ntap mainMenuToggle/Zomons\nwait 2\ntap mainMenuToggle/League\nwait 3");

		string screen = Screen();
		Assert.Contains("Zomon/topBar/goldLabel: 6,000", screen);
		Assert.Contains("Zomon/pvpScreen/leagueTitleLabel: Season 1", screen);
		Assert.DoesNotContain("League under construction", screen);
	}

	[Fact]
	public void ColiseumShowsItsLevelsAndRestartsFreeThenForJewels()
	{
		// Level 3 opens the Coliseum; 20 jewels are less than the 50 that a paid restart costs.
		UseSeed(seed => { seed["new_account"]["level"] = 3; seed["new_account"]["hard_coins"] = 20; });
		PlayFirstGame();

		Play("call Zomon Zomon.ShowColiseum\nwait 3");
		string screen = Screen();
		Assert.Contains("Zomon/coliseumScreen/restartsLabel: 1/1", screen);
		Assert.Contains("Zomon/coliseumScreen/coliseumCoinsLabel: 100", screen);
		Assert.Contains("Zomon/coliseumScreen/levelsContents/Level 3/Foe Team/Level: Lv.3", screen);
		Assert.Contains("Zomon/coliseumScreen/teamContainer/teamScroller/Teams/Team 0/Team Slot 0/Level: Lv.1", screen);

		// The first restart is free after a confirm. The button then shows its jewel price, and
		// the second restart is refused.
		Play("call coliseumScreen ColiseumScreen.RestartButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("Zomon/coliseumScreen/restartButton/Label: 50 Restart", Screen());
		Play("call coliseumScreen ColiseumScreen.RestartButtonPressed\nwait 1");
		Assert.Contains(Message + "Title: Not enough jewels", Screen());
	}

	[Fact]
	public void ColiseumAndLeagueGuardsBelowLevelAndAfterTheSeason()
	{
		UseSeed(seed => seed["league"]["length_seconds"] = 2);
		PlayFirstGame();

		// The new account keeps its seeded level, and the Coliseum reports access locked.
		Play("call Zomon Zomon.ShowColiseum\nwait 2");
		Assert.Contains(Message + "Title: Access locked!", Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1");
		Thread.Sleep(2500);
		// The client knows the season is over before the server is asked again.
		Play("tap mainMenuToggle/League\nwait 2");
		Assert.Contains(Message + "Title: League under construction", Screen());
	}

	const string Battle = "Zomon/battleScene BattleScene.";

	// Die faces set to misses only: rolling it never matches a figure's type.
	static void NeverHits(JsonObject seed, params string[] dice)
	{
		// Rows are matched by the die code in column 0; only the listed dice change, and only
		// their columns 4 to 9.
		foreach (JsonNode row in seed["tables"]["dice"]["rows"].AsArray())
			if (Array.IndexOf(dice, (string)row[0]) >= 0)
				for (int face = 4; face < 10; face++)
					row[face] = face == 9 ? 6 : 0;
	}

	// Foes roll the darkness die only, which never hits; every rival's team is one Froggle of level 1.
	static void WeakFoes(JsonObject seed)
	{
		NeverHits(seed, "d0D");
		// ToArray copies the entries first, because the loop assigns into the same object it
		// walks.
		foreach (var type in seed["rules"]["enemy_dice_codes"].AsObject().ToArray())
			seed["rules"]["enemy_dice_codes"][type.Key] = "d0D";
		// Replacing every seeded player's team means that whichever rival is picked, the fight is
		// the same.
		foreach (JsonNode player in seed["players"].AsArray())
			player["team"] = JsonNode.Parse("[{\"zomon_id\": 5, \"level\": 1}]");
	}

	// Roll until the battle's result shows, then tap through it (and the League rank) back to the screen.
	void FightToTheEnd(string result)
	{
		// Makes at most 40 presses with six-second waits. "YOU WIN" and "YOU LOSE" both start with
		// "YOU ", so the loop stops on either. The assert then fails if the wrong result shows or
		// none came.
		for (int turn = 0; turn < 40 && !Screen().Contains("yourTurnFrame: YOU "); turn++)
			Play("call " + Battle + "ButtonPressed\nwait 6");
		Assert.Contains("Zomon/battleScene/yourTurnFrame: " + result, Screen());
	}

	void TapBattle()
	{
		// A tap and release at the screen centre moves past one result panel.
		Play("call " + Battle + "UserTap 540,960\ncall " + Battle + "PointerUp 540,960\nwait 4");
	}

	[Fact]
	public void LeagueFightIsWonItsRankStarShownAndBackInTheLeague()
	{
		// WeakFoes itself is passed as the seed change.
		UseSeed(WeakFoes);
		PlayFirstGame();

		Play("tap mainMenuToggle/League\nwait 3\ncall pvpScreen PVPScreen.FightButtonPressed 0\nwait 8");
		FightToTheEnd("YOU WIN");
		TapBattle();
		// After the win, the rank panel shows rank 20 with its first star lit.
		Assert.Contains("Zomon/battleScene/rankFrame/Container/Right/Contents/Label: 20", Screen());
		Assert.True(Zomon.Instance.battleScene.rankFrame.Find("Container/Right/Contents/Star0").gameObject.activeSelf);
		TapBattle();

		string screen = Screen();
		Assert.False(Zomon.Instance.battleScene.gameObject.activeInHierarchy);
		// One fight used one of five battles and left 220 league coins.
		Assert.Contains("Zomon/pvpScreen/battlesLabel: 4/5", screen);
		Assert.Contains("Zomon/pvpScreen/pvpCoinsLabel: 220", screen);
		Assert.Contains("Zomon/pvpScreen/Bottom/Contents/Inside/PVP Foe/Label: ", screen);
	}

	[Fact]
	public void LeagueFightIsLostAndLivesAreRefilledFromNone()
	{
		UseSeed(seed => {
			// The player's own dice never hit, and each level allows one League life, so a single
			// lost fight uses them all.
			NeverHits(seed, "d0W", "d1U");
			foreach (JsonNode level in seed["player_levels"].AsArray())
				level["pvp_energy_max"] = 1;
		});
		PlayFirstGame();

		Play("tap mainMenuToggle/League\nwait 3\ncall pvpScreen PVPScreen.FightButtonPressed 0\nwait 8");
		FightToTheEnd("YOU LOSE");
		TapBattle();
		TapBattle();
		Assert.Contains("Zomon/pvpScreen/battlesLabel: <color=\"red\">0</color>/1", Screen());

		// With no lives left, Fight offers a refill; accepting restores 1/1 and leaves 90 jewels.
		Play("call pvpScreen PVPScreen.FightButtonPressed 0\nwait 1");
		Assert.Contains(Message + "Title: Refill your lifes", Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 3");
		Assert.Contains("Zomon/pvpScreen/battlesLabel: 1/1", Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: 90", Screen());
	}

	[Fact]
	public void ColiseumLevelIsWonAndItsChestOpened()
	{
		// Weak foes plus level 3, so the Coliseum is open and its first level can be won.
		UseSeed(seed => { WeakFoes(seed); seed["new_account"]["level"] = 3; });
		PlayFirstGame();

		Play("call Zomon Zomon.ShowColiseum\nwait 3\ntap \"Level 1/Foe Team/Button\"\nwait 8");
		FightToTheEnd("YOU WIN");
		TapBattle();
		Assert.Contains("Zomon/coliseumScreen/levelsContents/Level 1/Foe Team/State/Text: Win", Screen());

		// The won level's chest gives 500 gold, and coliseum coins rise to 150.
		Play("tap \"Level 1/Chest/Button\"\nwait 3");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/ColiseumRewards/Layout/Info/Gold: 500", Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 4");
		Assert.Contains("Zomon/topBar/goldLabel: 5,500", Screen());
		Assert.Contains("Zomon/coliseumScreen/coliseumCoinsLabel: 150", Screen());
	}

	[Fact]
	public void FriendsAcceptARequestAndAddAnotherPlayerByCodeWhoseMessageIsTakenThoughBlocked()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Friends\nwait 3\ncall userListScreen UserListScreen.GetAllies\nwait 1");
		// The first account's own alliance code, read from the search popup, is what the second
		// account types later.
		string code = Field(Screen(), "Zomon/popup/FrameRoot/Frame/SearchUser/YourCode");
		string first = Player.Name;
		long firstId = Player.ID;
		SetPlayerAside("first");

		PlayFirstGame();
		// Each new guest here has a pending request from seeded player 104, which this account
		// accepts.
		Play("tap mainMenuToggle/Friends\nwait 3\ntap \"userListScreen/Viewport/contents/UID104: Dara/prefab(Clone)/AcceptRequest\"\nwait 1");
		Assert.Contains(Message + "Title: Accept alliance", Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("Zomon/userListScreen/alliesCount/Label: Allies: 1/5", Screen());
		Assert.Contains("UID104: Dara/prefab(Clone)/Type: ALLY", Screen());
		const string search = "call userListScreen UserListScreen.GetAllies\nwait 1\ntype Zomon/popup/FrameRoot/Frame/SearchUser/InputField {0}\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2";
		// A short code is rejected; the first account's code sends a request, and sending it again
		// reports it as pending.
		Play(string.Format(search, "12"));
		Assert.Contains(Message + "Title: Invalid code", Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1\n" + string.Format(search, code));
		Assert.Contains(Message + "Title: Alliance requested", Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1\n" + string.Format(search, code));
		Assert.Contains(Message + "Title: Alliance pending", Screen());
		string second = Player.Name;
		long secondId = Player.ID;
		SetPlayerAside("second");

		TakePlayerBack("first");
		// Back on the first account, filter option 1 lists the second account's request.
		Play("tap mainMenuToggle/Friends\nwait 3\ncall userListScreen UserListScreen.FilterMenuOption 1\nwait 1");
		Assert.Equal(first, Player.Name);
		Assert.Contains("/prefab(Clone)/Name: " + second, Screen());

		// The first accepts and blocks the second's chat; the second's message is still taken, with no error.
		string secondCell = "\"userListScreen/Viewport/contents/UID" + secondId + ": " + second + "/prefab(Clone)/";
		Play("tap " + secondCell + "AcceptRequest\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall userListScreen UserListScreen.FilterMenuOption 0\nwait 1");
		// In the chat options popup, left then right blocks the second account.
		Play("tap " + secondCell + "Chat\"\nwait 2\ncall imMessagesScreen IMMessagesScreen.ShowOptionsPopup\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 2");
		TakePlayerBack("second");
		// The second account's message still reaches the conversation, and no connection error is
		// logged.
		Play("tap mainMenuToggle/Friends\nwait 3\ntap \"userListScreen/Viewport/contents/UID" + firstId + ": " + first + "/prefab(Clone)/Chat\"\nwait 2\ntype imMessagesScreen/textInput Still friends?\nwait 2");
		Assert.Contains("/Panel/Contents: Still friends?", Screen());
		Assert.DoesNotContain("Connection error reported", output.ToString());
	}

	[Fact]
	public void AllyLimitsRefuseAnAllianceBeyondTheMaximum()
	{
		UseSeed(seed => {
			// One ally allowed at the first level and two pending requests: the first acceptance
			// fills the list, and the second is refused with that player still a plain user.
			seed["player_levels"][0]["max_allies"] = 1;
			seed["new_account"]["ally_requests_from"] = new JsonArray(104, 102);
		});
		PlayFirstGame();

		Play("tap mainMenuToggle/Friends\nwait 3\ntap \"userListScreen/Viewport/contents/UID104: Dara/prefab(Clone)/AcceptRequest\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("Zomon/userListScreen/alliesCount/Label: Allies: 1/1", Screen());
		Play("tap \"userListScreen/Viewport/contents/UID102: Bruno/prefab(Clone)/AcceptRequest\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains(Message + "Title: Max allies reached", Screen());
		Assert.Contains("UID102: Bruno/prefab(Clone)/Type: USER", Screen());
	}

	[Fact]
	public void ChatWithAnAllyKeepsItsMessagesThroughBlockAndUnblockThenIsDeleted()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Friends\nwait 3\ntap \"userListScreen/Viewport/contents/UID104: Dara/prefab(Clone)/AcceptRequest\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Play("tap \"userListScreen/Viewport/contents/UID104: Dara/prefab(Clone)/Chat\"\nwait 2\ntype imMessagesScreen/textInput Hello Dara!\nwait 2");
		Assert.Contains("/Panel/Contents: Hello Dara!", Screen());

		// Running the options popup with left then right toggles the block: the first run blocks,
		// the second unblocks.
		const string options = "call imMessagesScreen IMMessagesScreen.ShowOptionsPopup\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 2\n";
		Play(options + "type imMessagesScreen/textInput Are you there?\nwait 1");
		// A blocked chat refuses the new message but keeps the earlier one.
		Assert.Contains(Message + "Title: Player blocked", Screen());
		Assert.Contains("/Panel/Contents: Hello Dara!", Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1\n" + options + "type imMessagesScreen/textInput Back again\nwait 2");
		Assert.Contains("/Panel/Contents: Hello Dara!", Screen());
		Assert.Contains("/Panel/Contents: Back again", Screen());

		// Right then right deletes the conversation; the conversations screen then lists seeded
		// player 101 but not 104.
		Play("call imMessagesScreen IMMessagesScreen.ShowOptionsPopup\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.ShowInstantMessaging\nwait 3");
		Assert.Contains("Zomon/imConversationsScreen/contents/UID:101/prefab(Clone)/Panel/Title: Aria", Screen());
		Assert.DoesNotContain("UID:104", Screen());
	}

	[Fact]
	public void GiftsAreClaimedOneThenAll()
	{
		PlayFirstGame();

		Play("call Zomon Zomon.ShowGifts\nwait 3");
		Assert.Contains("Zomon/giftsScreen/Viewport/contents/Cell 2: 2/itemPrefab(Clone)/Item Name: Potion", Screen());
		// Claiming cell 1 adds 500 gold, and the later cells move up, so a potion now sits in cell
		// 1.
		Play("tap \"giftsScreen/Viewport/contents/Cell 1: 1/itemPrefab(Clone)/Claim Button\"\nwait 3");
		Assert.Contains("Zomon/topBar/goldLabel: 5,500", Screen());
		Assert.Contains("Zomon/giftsScreen/Viewport/contents/Cell 1: 1/itemPrefab(Clone)/Item Name: Potion", Screen());
		// Claim all empties the list, the gifts screen closes, and the potion count for PM ends at
		// 6.
		Play("call giftsScreen GiftsScreen.UserTappedClaimAll\nwait 4");

		Assert.DoesNotContain("giftsScreen", Screen());
		Assert.Equal(6, Player.ItemInventory["PM"].count);
	}

	[Fact]
	public void MailboxMessageIsReadAndItsRewardsClaimed()
	{
		PlayFirstGame();

		Play("call Zomon Zomon.ShowMailbox\nwait 3");
		string title = Commands.Screen().Find(line => line.EndsWith("/Panel/Title: Welcome!"));
		// Cuts the cell path out of the title line: for "Zomon/m/Cell 0/Panel/Title: Welcome!" it
		// gives "m/Cell 0". If no welcome message is listed, Find returns null and this throws.
		string cell = title.Substring("Zomon/".Length, title.IndexOf("/Panel/") - "Zomon/".Length);
		Play("tap \"" + cell + "/Panel/View Button\"\nwait 2");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/MailboxMessage/Layout/Text: Thanks for playing.", Screen());
		// Claiming removes the message from the list, and the top bar then shows 150 jewels.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");

		Assert.DoesNotContain(cell + "/", Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: 150", Screen());
	}

	[Fact]
	public void DailyRewardsOpenTodayRecoverAMissedDayAndBuyTheMultiplier()
	{
		PlayFirstGame();

		Play("call Zomon Zomon.ShowDailyRewards\nwait 3");
		// A missed day shows a recovery cost of 10; after today's cell is opened, the top bar
		// shows 110 jewels.
		Assert.Contains(Rewards + "Contents/R1/Recover Missing Button/Cost: 10", Screen());
		Play("tap \"Zomon/popup/FrameRoot/Frame/DailyRewards/Layout/Contents/R3/Cell Button\"\nwait 3");
		Assert.Contains(Rewards + "Tip: Come back tomorrow to collect more rewards", Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: 110", Screen());
		// Recovering the missed day after a confirm raises gold to 5,500 and removes its recover
		// button.
		Play("tap \"Zomon/popup/FrameRoot/Frame/DailyRewards/Layout/Contents/R1/Recover Missing Button\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("Zomon/topBar/goldLabel: 5,500", Screen());
		Assert.DoesNotContain("R1/Recover Missing Button", Screen());

		// The multiplier's confirm comes at once, in place of the rewards.
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 1");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/ConfirmDailyRewardsMultiplier/Title: Daily rewards multiplier x2", Screen());
		// Confirming the x2 multiplier marks R1 as doubled, and gold reaches 6,000.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains(Rewards + "Contents/R1/Band/Text: Amount x2", Screen());
		Assert.Contains("Zomon/topBar/goldLabel: 6,000", Screen());
	}

	[Fact]
	public void DailyRewardsWithoutJewelsSayNotEnoughAndReopenOnDismissal()
	{
		// Five jewels are fewer than the multiplier's price of 20.
		UseSeed(seed => seed["new_account"]["hard_coins"] = 5);
		PlayFirstGame();

		Play("call Zomon Zomon.ShowDailyRewards\nwait 3\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1");
		Assert.Contains(Message + "Title: Not enough jewels", Screen());
		Assert.DoesNotContain(Rewards, Screen());
		// Dismissing the shortage message reopens the daily rewards, showing the multiplier's
		// price.
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains(Rewards + "Multiplier/Button/Cost: 20", Screen());
	}

	[Fact]
	public void DailyMissionsShowTheirPrizesAndACompletedOneIsClaimed()
	{
		// A required count of 0 makes the second mission complete as soon as it is listed.
		UseSeed(seed => seed["daily_missions"][1]["required"] = 0);
		PlayFirstGame();

		Play("call Zomon Zomon.ShowDailyMissions\nwait 3");
		string screen = Screen();
		// The prizes are read from the mission rows, and the log must not report any of them as
		// invalid.
		Assert.Contains("Mission(Clone)/Prizes/XP Amount: 50", screen);
		Assert.Contains("Mission(Clone)/Prizes/Energy Amount: 10", screen);
		Assert.DoesNotContain("Invalid prize", output.ToString());
		Play("tap \"Zomon/popup/FrameRoot/Frame/DailyMissions/Scroller/Container/Mission(Clone)/Claim Button\"\nwait 3");

		// Claiming removes the mission from the list, and the top bar then shows 105 jewels.
		Assert.DoesNotContain("Name: Explorer", Screen());
		Assert.Contains("Zomon/topBar/jewelsLabel: 105", Screen());
	}
}
