/*
 * Each test drives the game as a player would: it sends text commands (tap, call, type, wait)
 * through Play and checks the screen's label lines and board objects through Commands.Screen and
 * Commands.Objects. Tests that change the seed call UseSeed before anything starts the game. The
 * helpers build on one another: OpenDungeonInfo starts a first game and opens a dungeon's info
 * popup, EnterDungeon goes on to choose the team and a helper, and PlayBoardUntil taps board
 * objects until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Example;
using Xunit;

/// <summary>
/// The dungeon jobs as a player plays them: the map and the special map, a dungeon's info, entering
/// with a team and a helper, the board from its first block to the stairs, energy, leaving, dying,
/// assault, Ancient Ruins and the Black Market.
/// </summary>
public class DungeonJobsTests : PlayedGame
{
	/// <summary>
	/// Path prefix of the popup's message labels; tests append Title: or Description: and the
	/// expected text.
	/// </summary>
	const string Message = "Zomon/popup/FrameRoot/Frame/Message/";

	/// <summary>
	/// Joining the lines lets Assert.Contains match a substring anywhere on the screen, whereas
	/// Assert.Contains on the list itself needs a whole line to be equal.
	/// </summary>
	string Screen()
	{
		return string.Join("\n", Commands.Screen());
	}

	/// <summary>
	/// The first tap selects the dungeon on the map and shows its Start Button, and the second tap
	/// opens the info popup; the dungeon name serves both as the tap target and as the path prefix.
	/// </summary>
	void OpenDungeonInfo(string dungeon = "dungeon_1")
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 2\ntap " + dungeon + "\nwait 1\ntap \"" + dungeon + "/Start Button\"\nwait 2");
	}

	// A guest links a Facebook account (the special map is for Facebook players) and opens the special map.
	void OpenSpecialMap(Action turnedAway = null)
	{
		// The first toggle tap is made as a guest; turnedAway, when given, checks the screen at
		// that point, before the account is linked.
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 2\ntap \"Map Overlay/Special Dungeons Toggle\"\nwait 2");
		turnedAway?.Invoke();
		// FB.TestToken is static, so the earlier token is saved and put back in the finally block
		// even if Play throws; later starts in the same run then do not reuse this test's token.
		string token = FB.TestToken;
		FB.TestToken = "dungeon-test-token";
		try {
			// The toggle is tapped again after connecting because the first tap did not open the
			// special map.
			Play("call Zomon Zomon.ConnectUsingFacebook\nwait 3\ntap \"Map Overlay/Special Dungeons Toggle\"\nwait 3");
		}
		finally {
			FB.TestToken = token;
		}
	}

	// Start, the first team, the first helper listed: the board of the first dungeon.
	void EnterDungeon()
	{
		OpenDungeonInfo();
		// The info popup's right button is Start; choosing the team then opens the helper list.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 2\ncall Zomon/teamEditor TeamEditorScreen.ChooseThisTeamButtonPressed\nwait 3");
		// The regex takes the first helper row shown, as "UIDnnn: Name", which is the object name
		// the next tap needs.
		string helper = Regex.Match(Screen(), @"contents/(UID\d+: \w+)/prefab\(Clone\)/Name").Groups[1].Value;
		Play("tap \"" + helper + "/prefab(Clone)\"\nwait 5");
	}

	// Taps every block and object the board shows (monsters and floors left alone), round after round,
	// until done.
	void PlayBoardUntil(Func<bool> done, int rounds = 12)
	{
		// done is checked before each round, so a condition that already holds sends no taps at
		// all; rounds caps the attempts.
		for (int i = 0; i < rounds && !done(); i++) {
			// The trailing space after "(Clone)" means only a board object's own line matches, not
			// its children's lines (such as a block's lock). Distinct taps each point once per
			// round.
			foreach (string point in Commands.Objects().Where(o => Regex.IsMatch(o, @"/contents/(block|coinsSack|potion|chest|key|vessel|corpse)\w*\(Clone\) "))
				.Select(o => o.Split(' ').Last()).Distinct())
				Play("call dungeonBoard DungeonBoard.UserClick " + point);
			// Taps within a round go out with no wait between them; the single wait lets the board
			// settle before the objects are read again.
			Play("wait 2");
		}
	}

	/// <summary>
	/// The point is the last space-separated token of the first matching object line; First throws
	/// if no object matches.
	/// </summary>
	static string Point(string objectName)
	{
		return Commands.Objects().First(o => o.Contains(objectName)).Split(' ').Last();
	}

	[Fact]
	public void DungeonInfoShowsTheLootBoardsAndEnergyWithStartButNoAssault()
	{
		OpenDungeonInfo();

		string screen = Screen();
		Assert.Contains("DungeonInfo/Layout/Title/Name: Misty Shore", screen);
		Assert.Contains("DungeonInfo/Layout/Prizes/potion/PM/Label: Potion", screen);
		Assert.Contains("DungeonInfo/Layout/Bottom/Boards/Label: 2", screen);
		Assert.Contains("DungeonInfo/Layout/Bottom/Energy/Label: 5", screen);
		Assert.Contains("DungeonInfo/Layout/Buttons/Start/Label: Start", screen);
		// This is a substring check on the joined screen, so no Assault button path may appear
		// anywhere.
		Assert.DoesNotContain("Buttons/Assault", screen);
	}

	[Fact]
	public void TheSpecialMapTurnsAGuestAwayAndShowsAFacebookPlayerRuinsColiseumAndBlackMarket()
	{
		OpenSpecialMap(() => Assert.DoesNotContain("backgroundMapRoot", Screen()));

		string screen = Screen();
		Assert.Contains("backgroundMapRoot/contentDungeons/dungeon_-1/Background/Text: Ancient Ruins", screen);
		Assert.Contains("backgroundMapRoot/contentDungeons/dungeon_-2/Background/Text: Coliseum", screen);
		Assert.Contains("backgroundMapRoot/contentBackgroundIcons/map_icon_1/Background/Text: Black Market", screen);
		Assert.DoesNotContain("mapRoot/contentDungeons/dungeon_1/", screen);
	}

	[Fact]
	public void EnteringWithTeamAndHelperSpendsTheEnergyAndShowsTheFirstBoard()
	{
		EnterDungeon();

		Assert.Contains("Zomon/dungeonBoard/boardNumber: 1/2", Screen());
		// 30 energy at the start minus the 5 the info popup shows for this dungeon gives 25.
		Assert.Equal(25, Player.Energy);
		// Every board cell appears as one of these three kinds, so this counts the whole first
		// board.
		Assert.Equal(35, Commands.Objects().Count(o => Regex.IsMatch(o, @"/contents/(block|emptyBlock|stairs)\w*\(Clone\) ")));
	}

	[Fact]
	public void ATeamWithoutDiceIsNotLetIn()
	{
		// An empty dice list for the startup team; the team editor must refuse it.
		UseSeed(seed => seed["startup_teams"]["W"]["team_dice"] = new JsonArray());
		OpenDungeonInfo();
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 2\ncall Zomon/teamEditor TeamEditorScreen.ChooseThisTeamButtonPressed\nwait 2");

		Assert.Contains(Message + "Title: No dice!", Screen());
		Assert.DoesNotContain("dungeonBoard", Screen());
	}

	[Fact]
	public void TheBoardIsPlayedFromTheFirstBlockThroughTheKeyAndStairsToTheNextBoard()
	{
		EnterDungeon();

		// The stairs carry doorFX once they are open, which is the point at which a tap on them
		// can move to the next board.
		PlayBoardUntil(() => Commands.Objects().Any(o => o.Contains("stairs(Clone)/doorFX(Clone)")));
		Assert.DoesNotContain("Zomon/dungeonBoard/coinsLabel: 0", Screen());
		Play("call dungeonBoard DungeonBoard.UserClick " + Point("/stairs(Clone) ") + "\nwait 5");

		Assert.Contains("Zomon/dungeonBoard/boardNumber: 2/2", Screen());
		Assert.DoesNotContain(Commands.Objects(), o => o.Contains("doorFX"));
	}

	[Fact]
	public void TheLastBoardsBossIsMarkedAndBlocksNextToMonstersAreLocked()
	{
		EnterDungeon();
		PlayBoardUntil(() => Commands.Objects().Any(o => o.Contains("doorFX")));
		Play("call dungeonBoard DungeonBoard.UserClick " + Point("/stairs(Clone) ") + "\nwait 5");

		// Because the condition is always false, all 8 rounds run, which uncovers as much of the
		// last board as taps can reach.
		PlayBoardUntil(() => false, 8);

		Assert.Single(Commands.Objects(), o => o.Contains("/objectCanvas(Clone)/bossFX(Clone) "));
		Assert.Contains(Commands.Objects(), o => o.Contains("/blockWater(Clone)/lock(Clone) "));
	}

	[Fact]
	public void AnAllysCorpseMarksItsDungeonWithHelpAndGivesPalCoinsOnTheBoard()
	{
		// Chests hold coins only, so the board is laid out the same each time.
		UseSeed(seed => seed["chest_prizes"] = new JsonArray(new JsonArray("soft_coins/150", 1)));
		PlayFirstGame();
		const string search = "call userListScreen UserListScreen.GetAllies\nwait 1\ntype Zomon/popup/FrameRoot/Frame/SearchUser/InputField {0}\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2";
		// A code that gives no match shows Invalid code; the X on that popup clears it before the
		// next search.
		Play("tap mainMenuToggle/Friends\nwait 3\n" + string.Format(search, "22222"));
		Assert.Contains(Message + "Title: Invalid code", Screen());
		// Bruno, whose team fell in the first dungeon, accepts allies at once.
		Play("call Zomon/popup Popup.XButtonPressed\nwait 1\n" + string.Format(search, "222222") + "\ncall Zomon/popup Popup.XButtonPressed\nwait 1");
		Play("tap mainMenuToggle/Quest\nwait 3\ntap dungeon_1\nwait 1");
		// An ally's corpse in a dungeon turns the map's Start Button into Help.
		Assert.Contains("dungeon_1/Start Button/Text: Help", Screen());

		Play("tap \"dungeon_1/Start Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 2\ncall Zomon/teamEditor TeamEditorScreen.ChooseThisTeamButtonPressed\nwait 3");
		Assert.Contains("UID102: Bruno/prefab(Clone)/Type: ALLY", Screen());
		Play("tap \"UID102: Bruno/prefab(Clone)\"\nwait 5");
		// The loop runs until a collected prize is pal coins, which shows that the ally's corpse
		// was reached and tapped.
		PlayBoardUntil(() => Dungeon.Info.collectedPrizes.Any(p => p.type == Prize.Type.PAL_COINS));

		Assert.Contains("prize: pal_coins/20", output.ToString());
		// A corpse that has been tapped leaves the board.
		Assert.DoesNotContain(Commands.Objects(), o => o.Contains("/corpse(Clone) "));
	}

	[Fact]
	public void BeatingTheBossShowsTheRewardsAndOffersTheFacebookFriendWhoHelpedAnAlliance()
	{
		UseSeed(seed => {
			seed["new_account"]["level"] = 3;
			// One board that holds its boss alone.
			seed["dungeon_content"]["1"]["boards"] = new JsonArray(new JsonObject {
				["enemy_zomon_ids"] = new JsonArray(5), ["boss_zomon_index"] = 0, ["items"] = new JsonArray() });
		});
		// A new Facebook player; its next start signs in through Facebook and sends its friends (Aria).
		FB.TestToken = "dungeon-friend-token";
		// TestFriends is given as "id:Name" pairs, and this friend shows up as a FRIEND helper.
		FB.TestFriends = "fb-101:Aria";
		try {
			// The first start creates the Facebook account. The second start signs in through
			// Facebook, which is when the friends are sent.
			Start(server);
			Play("wait 3\ncall Zomon Zomon.ConnectUsingFacebook\nwait 2\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 0\nwait 1\ncall Zomon Zomon.CreateNewUser\nwait 3");
			Start(server).Execute("wait 3");
		}
		finally {
			// Both static values are cleared in finally so that later tests start with no Facebook
			// session data.
			FB.TestToken = null;
			FB.TestFriends = null;
		}
		Play("tap mainMenuToggle/Quest\nwait 3\ntap dungeon_1\nwait 1\ntap \"dungeon_1/Start Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 2\ncall Zomon/teamEditor TeamEditorScreen.ChooseThisTeamButtonPressed\nwait 3");
		Assert.Contains("UID101: Aria/prefab(Clone)/Type: FRIEND", Screen());
		Play("tap \"UID101: Aria/prefab(Clone)\"\nwait 5");

		// The boss's block is broken (the blocks next to it lock and ignore taps), then the boss is fought.
		string boss = Point("/bossFX(Clone) ");
		// The "$" ties the boss point to the end of the line, so the loop waits until no block
		// object lies exactly at that point.
		PlayBoardUntil(() => !Commands.Objects().Any(o => Regex.IsMatch(o, @"/contents/block\w*\(Clone\) " + boss + "$")));
		Play("call dungeonBoard DungeonBoard.UserClick " + boss + "\nwait 8");
		// Up to 12 rolls, stopping once the capture dialog shows that the boss is beaten.
		for (int i = 0; i < 12 && !Screen().Contains("Capture/Title"); i++)
			Play("call battleScene BattleScene.ButtonPressed\nwait 3");
		// X skips the capture, and the tap on the battle scene leaves the result screen for the
		// rewards popup.
		Play("call Zomon/popup Popup.XButtonPressed\nwait 8\ncall battleScene BattleScene.UserTap 500,500\nwait 8");
		Assert.Contains("DungeonInfo/Layout/Buttons/Start/Label: Close", Screen());
		Assert.Contains("DungeonInfo/Layout/Results/XP: 60", Screen());

		// Closing the rewards popup leads to the invite offer for the helping friend, and Yes
		// sends the alliance request.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("InviteAfterDungeon/Layout/Description: Aria helped you in this dungeon. Do you want to invite Aria as an ally?", Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains(Message + "Title: Alliance requested", Screen());
	}

	[Fact]
	public void PausingAndLeavingAbandonsTheDungeonAndGoesBackToTheMap()
	{
		EnterDungeon();
		// Pause opens a popup whose left button is Leave; its right button then confirms leaving.
		Play("call dungeonBoard DungeonBoard.Pause\nwait 1");
		Assert.Contains(Message + "Title: Pause", Screen());

		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 1");
		Assert.Contains(Message + "Title: Leave Dungeon", Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 4");

		Assert.DoesNotContain("dungeonBoard", Screen());
		Assert.Contains("Zomon/mapRoot/contentDungeons/dungeon_2/Background/Text: Ember Cave", Screen());
		// The map hid the left dungeon's start button; selecting it again brings it back.
		Play("tap dungeon_1\nwait 1\ntap \"dungeon_1/Start Button\"\nwait 2");
		Assert.Contains("DungeonInfo/Layout/Title/Name: Misty Shore", Screen());
	}

	// Every chest is a bomb that takes all the health.
	void DieOnTheBoard(int jewels)
	{
		UseSeed(seed => {
			// With every chest a bomb that deals 100% damage, tapping chests is enough to kill the
			// team.
			seed["chest_prizes"] = new JsonArray(new JsonArray("item/bomb", 1));
			seed["rules"]["bomb_damage_pct"] = 100;
			seed["new_account"]["hard_coins"] = jewels;
		});
		EnterDungeon();
		// Board objects are tapped until the death popup appears.
		PlayBoardUntil(() => Screen().Contains("Your Zomons are dead!"));
	}

	[Fact]
	public void DeathOnTheBoardOffersReviveAndNoAsksToLeaveWithoutTheDeathDialogBehind()
	{
		DieOnTheBoard(100);
		Assert.Contains(Message + "Title: Your Zomons are dead!", Screen());

		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains(Message + "Title: Are you sure?", Screen());
		Assert.DoesNotContain("Your Zomons are dead!", Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains(Message + "Title: Your Zomons are dead!", Screen());

		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.DoesNotContain(Message + "Title", Screen());
		// Reviving with 100 jewels leaves 70, so a revive costs 30; the next test agrees, since 10
		// jewels is 20 short.
		Assert.Equal(70, Player.HardCoins);
	}

	[Fact]
	public void DeathWithTooFewJewelsToReviveSaysSoAndLeavingAsksForHelp()
	{
		DieOnTheBoard(10);
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 2");
		Assert.Contains(Message + "Description: You need 20 more jewels! Do you want to buy them?", Screen());

		// This series of No and Back presses on the buy-jewels and death popups leads to the leave
		// confirmation.
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 2");
		Assert.Contains(Message + "Title: Leaving the dungeon", Screen());
		// Back, then No: the death dialog again, as no battle was fought.
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains(Message + "Title: Your Zomons are dead!", Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 2");
		// The extra button gives up and leaves the dungeon for the map.
		Play("call Zomon/popup Popup.ExtraButtonPressed\nwait 4");

		Assert.DoesNotContain("dungeonBoard", Screen());
		Assert.Contains("Zomon/mapRoot/contentDungeons/dungeon_2/Background/Text: Ember Cave", Screen());
	}

	// The first dungeon won once opens the second; both cost 20 of the 30 energy. The first is entered and
	// left, then the second is started.
	void StartASecondDungeonWithTooLittleEnergy(int jewels)
	{
		UseSeed(seed => {
			// A score for dungeon 1 opens dungeon 2. At 20 energy each, entering the first leaves
			// 10 of 30, which is too little for the second.
			seed["new_account"]["dungeon_scores"] = new JsonObject { ["1"] = 1 };
			seed["new_account"]["hard_coins"] = jewels;
			seed["dungeon_content"]["1"]["energy"] = 20;
			seed["dungeon_content"]["2"]["energy"] = 20;
		});
		EnterDungeon();
		// Leaving through Pause still spends the first dungeon's energy.
		Play("call dungeonBoard DungeonBoard.Pause\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 4");
		Play("tap dungeon_2\nwait 1\ntap \"dungeon_2/Start Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 2");
	}

	[Fact]
	public void TooLittleEnergyIsRefilledWithJewelsAndTheEntryGoesOn()
	{
		StartASecondDungeonWithTooLittleEnergy(100);
		Assert.Contains(Message + "Title: Not Enough Energy", Screen());

		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 3");

		// 100 jewels less the refill leaves 80, so a refill costs 20. With 5 jewels the next test
		// is 15 short, which agrees.
		Assert.Contains("Zomon/topBar/jewelsLabel: 80", Screen());
		Assert.Contains("Zomon/teamEditor/titleLabel: CHOOSE A TEAM", Screen());
	}

	[Fact]
	public void RefillWithTooFewJewelsSaysHowManyAreMissing()
	{
		StartASecondDungeonWithTooLittleEnergy(5);
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");

		Assert.Contains(Message + "Description: You need 15 more jewels! Do you want to buy them?", Screen());
	}

	[Fact]
	public void AThreeStarDungeonIsAssaultedToTheRewardsDialog()
	{
		// A three-star score on dungeon 1 makes the info popup offer Assault.
		UseSeed(seed => seed["new_account"]["dungeon_scores"] = new JsonObject { ["1"] = 3 });
		OpenDungeonInfo();
		Assert.Contains("DungeonInfo/Layout/Buttons/Assault/Label: Assault", Screen());

		Play("call Zomon/popup Popup.ExtraButtonPressed\nwait 4");

		string screen = Screen();
		Assert.Contains("DungeonInfo/Layout/Buttons/Start/Label: Close", screen);
		Assert.Contains("DungeonInfo/Layout/Buttons/Assault/Label: Again", screen);
		// The assault spends the dungeon's 5 energy, the same as entering it.
		Assert.Contains("Zomon/topBar/energyLabel: 25/30", screen);
		// The first-clear bonuses were won before: the rewards show none.
		Assert.DoesNotMatch("Results/(XP|Coins|PalCoins)Bonus:", screen);
	}

	[Fact]
	public void TheLastDungeonWonStaysOpenWhenTheMapIsShownAgain()
	{
		UseSeed(seed => seed["new_account"]["dungeon_scores"] = new JsonObject { ["1"] = 1, ["2"] = 1, ["3"] = 1, ["4"] = 1 });
		PlayFirstGame();
		// Going to another tab and back shows the map again, and the last dungeon won must still
		// offer Play.
		Play("tap mainMenuToggle/Quest\nwait 2\ntap mainMenuToggle/Zomons\nwait 2\ntap mainMenuToggle/Quest\nwait 2\ntap dungeon_4\nwait 1");

		Assert.Contains("dungeon_4/Start Button/Text: Play", Screen());
	}

	[Fact]
	public void AncientRuinsOfferTheirElementsThenDifficultiesThenTheDungeonInfo()
	{
		// Level 5 is the level at which Ancient Ruins open, as the locked message in the next test
		// states.
		UseSeed(seed => seed["new_account"]["level"] = 5);
		OpenSpecialMap();
		Play("tap dungeon_-1\nwait 1\ntap \"dungeon_-1/Start Button\"\nwait 2\ntap AncientRuins/Buttons/E/Button\nwait 2");
		// At level 5, difficulty 2 is still shown as Locked, while difficulty 1 can be tapped.
		Assert.Contains("AncientRuinsDifficulty/Buttons/2/Text: Locked", Screen());

		Play("tap AncientRuinsDifficulty/Buttons/1\nwait 2");

		Assert.Contains("DungeonInfo/Layout/Title/Name: Rock Ruins", Screen());
		Assert.DoesNotContain("DungeonInfo/Stars", Screen());
	}

	[Fact]
	public void AncientRuinsAreLockedBelowTheirLevel()
	{
		OpenSpecialMap();
		Play("tap dungeon_-1\nwait 1\ntap \"dungeon_-1/Start Button\"\nwait 2");

		Assert.Contains(Message + "Title: Access locked!", Screen());
		Assert.Contains(Message + "Description: You need to reach level 5 to enter.", Screen());
	}

	[Fact]
	public void TheBlackMarketSellsForJewelsAndSaysHowManyAreMissing()
	{
		OpenSpecialMap();
		Play("tap map_icon_1\nwait 1\ntap \"map_icon_1/Start Button\"\nwait 3");
		// Purchase, then the popup's right button confirms buying for jewels.
		Play("tap \"Cell 0: 0/prefab(Clone)/Purchase Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		Assert.Contains("Zomon/topBar/jewelsLabel: 20", Screen());
		Assert.Contains("Cell 0: 0/prefab(Clone)/You have/Text: you have 2", Screen());

		// The right button closes the purchase result before the second cell's purchase is tried.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 1\ntap \"Cell 1: 1/prefab(Clone)/Purchase Button\"\nwait 2");

		Assert.Contains(Message + "Description: You need 280 more jewels! Do you want to buy them?", Screen());
	}

	[Fact]
	public void TheBlackMarketsRefillLetsASoldOutItemBeBoughtAgainWithoutLeaving()
	{
		UseSeed(seed => seed["new_account"]["hard_coins"] = 200);
		OpenSpecialMap();
		// Purchase, confirm, then close the result popup. The string ends with a newline so that
		// more commands can follow it.
		const string buy = "tap \"Cell 0: 0/prefab(Clone)/Purchase Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon/popup Popup.RightButtonPressed\nwait 1\n";
		Play("tap map_icon_1\nwait 1\ntap \"map_icon_1/Start Button\"\nwait 3\n" + buy);
		// The panel's refill button, confirmed, restocks the market while it stays open, and cell
		// 0 is bought again.
		Play("tap \"Black Market Panel/Button\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\n" + buy);

		Assert.Contains("Zomon/topBar/jewelsLabel: 20", Screen());
		// Two purchases of cell 0 across the refill bring the count to 3.
		Assert.Contains("Cell 0: 0/prefab(Clone)/You have/Text: you have 3", Screen());
	}
}
