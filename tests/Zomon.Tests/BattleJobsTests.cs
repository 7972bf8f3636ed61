using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Battles and events (jobs 23-29) played as a player does: a dungeon board's monster tapped at its
/// screen point, Roll pressed until the battle ends, figures tapped at the points `objects` gives.
/// </summary>
public class BattleJobsTests : PlayedGame
{
	const string Battle = "Zomon/battleScene BattleScene.";
	// The special map (and its event) is for Facebook players: the sample's first game, signed in with Facebook
	// (a new program: no Facebook session of an earlier one).
	void PlayFirstGameWithFacebook(string folder = null, [CallerFilePath] string here = null)
	{
		FB.Logout();
		FB.TestToken = "battle-" + Guid.NewGuid().ToString("N");
		string sample = File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "..", "example", "first-game.txt"));
		Start(server, folder).Run(new StringReader(sample.Replace("Zomon.ConnectAsGuest", "Zomon.ConnectUsingFacebook")));
		Play("tap mainMenuToggle/Quest\nwait 3\ntap \"Special Dungeons Toggle\"\nwait 3");
	}

	// The event dungeon's first board holds its boss: the event's boss, of this kind and level.
	void EventBossOnTheFirstBoard(int zomonId, int level, int energyCost = 5)
	{
		UseSeed(seed => {
			seed["dungeon_content"]["300"]["boards"][0]["boss_zomon_index"] = 1;
			seed["event"]["boss_zomon_id"] = zomonId;
			seed["event"]["boss_level"] = level;
			seed["event"]["boss_health_multiplier"] = 1;
			seed["event"]["energy_cost"] = energyCost;
		});
	}

	const string EventDungeon = "tap \"Zomon/backgroundMapRoot/contentDungeons/dungeon_300/Start Button\"\nwait 3";

	// Quest tab, a dungeon's Play, Start, the first team and (normal dungeons) the first helper.
	void EnterDungeon(string dungeon, bool helper = true)
	{
		Play("tap \"Zomon/" + (helper ? "mapRoot" : "backgroundMapRoot") + "/contentDungeons/" + dungeon + "/Start Button\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		if (helper)
			Play("tap \"UID101: Aria/prefab(Clone)\"\nwait 4");
	}

	// The screen point of a board cell, as the board places its blocks between its corners.
	static Vector2 Cell(int column, int row)
	{
		DungeonBoard board = Zomon.Instance.dungeonBoard;
		Vector3 local = board.topLeftCoordinate + (board.topRightCoordinate - board.topLeftCoordinate) * column / (Board.COLUMNS - 1)
			+ (board.bottomLeftCoordinate - board.topLeftCoordinate) * row / (Board.ROWS - 1);
		return Camera.main.WorldToScreenPoint(board.contents.TransformPoint(local));
	}

	static (int, int) CellAt(Vector2 point)
	{
		var cells = from c in Enumerable.Range(0, Board.COLUMNS) from r in Enumerable.Range(0, Board.ROWS) select (c, r);
		return cells.OrderBy(cell => (Cell(cell.c, cell.r) - point).sqrMagnitude).First();
	}

	static Vector2 Point(string objectLine)
	{
		string[] xy = objectLine.Substring(objectLine.LastIndexOf(' ') + 1).Split(',');
		return new Vector2(float.Parse(xy[0]), float.Parse(xy[1]));
	}

	readonly HashSet<(int, int)> fought = new HashSet<(int, int)>();

	/// <summary>
	/// From the stairs, the player breaks the blocks on a way (round the board's holes, its empty
	/// blocks) to the last monster the board placed and not fought yet, and taps it: the battle starts.
	/// </summary>
	void FightAMonster()
	{
		(int, int) monster = Regex.Matches(output.ToString(), @"Added .+ at \((\d+),(\d+)\)")
			.Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).Last(cell => !fought.Contains(cell));
		fought.Add(monster);
		List<string> objects = Commands.Objects();
		(int, int) stairs = CellAt(Point(objects.First(o => o.Contains("/stairs(Clone) "))));
		HashSet<(int, int)> holes = new HashSet<(int, int)>(objects.Where(o => o.Contains("/emptyBlock(Clone) ")).Select(o => CellAt(Point(o))));
		Dictionary<(int, int), (int, int)> from = new Dictionary<(int, int), (int, int)> { [stairs] = stairs };
		Queue<(int, int)> queue = new Queue<(int, int)>(new[] { stairs });
		while (!from.ContainsKey(monster)) {
			(int c, int r) at = queue.Dequeue();
			foreach ((int, int) next in new[] { (at.c + 1, at.r), (at.c - 1, at.r), (at.c, at.r + 1), (at.c, at.r - 1) })
				if (next.Item1 >= 0 && next.Item1 < Board.COLUMNS && next.Item2 >= 0 && next.Item2 < Board.ROWS && !holes.Contains(next) && from.TryAdd(next, at))
					queue.Enqueue(next);
		}
		List<(int, int)> way = new List<(int, int)> { monster };
		while (way[0] != stairs)
			way.Insert(0, from[way[0]]);
		foreach ((int c, int r) cell in way.Skip(1).Append(monster)) {
			Vector2 p = Cell(cell.c, cell.r);
			Play("call Zomon/dungeonBoard DungeonBoard.UserClick " + (int)p.x + "," + (int)p.y + "\nwait 2");
			if (InBattle)
				break;
		}
		Assert.True(InBattle);
	}

	static bool InBattle { get { return Zomon.Instance.battleScene.gameObject.activeInHierarchy; } }

	static bool Shows(string text)
	{
		return Commands.Screen().Any(line => line.Contains(text));
	}

	// Roll (or End Turn) until the battle ends: the result shows in the turn banner or the capture dialog.
	void RollUntilTheEnd()
	{
		for (int turn = 0; turn < 30 && !Shows("YOU WIN") && !Shows("YOU LOSE") && !Shows("Capture/Title"); turn++)
			Play("call " + Battle + "ButtonPressed\nwait 6");
	}

	void TapBattle(string point = "540,960")
	{
		Play("call " + Battle + "UserTap " + point + "\ncall " + Battle + "PointerUp " + point + "\nwait 3");
	}

	// The screen point of a figure as `objects` lists it.
	static string FigurePoint(string figure)
	{
		string line = Commands.Objects().First(o => o.Contains("/figures/" + figure));
		return line.Substring(line.LastIndexOf(' ') + 1);
	}

	[Fact]
	public void ASoloBattleGoesFromTheCoinTossToItsResultAndBackToTheBoard()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 3");
		EnterDungeon("dungeon_1");
		FightAMonster();
		Play("wait 7");

		Assert.True(Shows("youGoFirstLabel: You go first") || Shows("youGoFirstLabel: Enemy goes first"));
		RollUntilTheEnd();
		Assert.True(Shows("yourTurnFrame: YOU WIN"), string.Join("\n", Commands.Screen()));
		Assert.Contains("Battle won", output.ToString());
		TapBattle();
		Play("wait 3");
		Assert.False(InBattle);
		Assert.Contains("Zomon/dungeonBoard/boardNumber: 1/2", Commands.Screen());
	}

	// From a new start to the first monster of the first dungeon, Roll pressable.
	void ToFirstBattle()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 3");
		EnterDungeon("dungeon_1");
		FightAMonster();
		WaitForRoll();
	}

	void WaitForRoll()
	{
		for (int turn = 0; turn < 8 && !Shows("buttonLabel: Roll"); turn++)
			Play("wait 2");
	}

	static bool SkillButtonsShown { get { return Zomon.Instance.battleScene.skillBox.Find("Buttons").gameObject.activeInHierarchy; } }

	[Fact]
	public void ATappedFigureShowsItsSkillBoxAndAFullBarLetsThePlayerUseTheSkill()
	{
		ToFirstBattle();

		// Charges 0: the box shows the figure without Yes/No, a tap closes it; an enemy's box (held) neither.
		TapBattle(FigurePoint("Player creature 0"));
		Assert.Contains("Zomon/battleScene/skillBox/Charges/Text: Charges: 0/6", Commands.Screen());
		Assert.Contains("Zomon/battleScene/skillBox/Creature Name/Text: Sharkellion", Commands.Screen());
		Assert.False(SkillButtonsShown);
		TapBattle();
		Assert.False(Zomon.Instance.battleScene.skillBox.gameObject.activeInHierarchy);
		string enemy = Commands.Objects().First(o => o.Contains("/figures/Enemy creature 0: ")).Split(": ")[1].Split(' ')[0];
		Play("call " + Battle + "UserTap " + FigurePoint("Enemy creature 0") + "\nwait 2");
		Assert.Contains("Zomon/battleScene/skillBox/Creature Name/Text: " + enemy, Commands.Screen());
		Assert.False(SkillButtonsShown);
		TapBattle();

		// The debug panel's skill bar hack fills the bars from the next battle on.
		RollUntilTheEnd();
		TapBattle();
		Zomon.Instance.GODModeSkillBarHack.isOn = true;
		Play("call Zomon Zomon.GODModeSkillBarHackChanged\nwait 1");
		FightAMonster();
		WaitForRoll();
		TapBattle(FigurePoint("Player creature 0"));
		Assert.Contains("Zomon/battleScene/skillBox/Charges/Text: Charges: 6/6", Commands.Screen());
		Assert.True(SkillButtonsShown);
		Play("call " + Battle + "SkillBoxYesButtonPressed\nwait 6");
		Assert.Contains("Executing player active skill (direct use): PLAYER_LEADER", output.ToString());
		Assert.Matches(@"Team ENEMY figure 0 changed: currentHealth\(260 => \d+\)", output.ToString());
		TapBattle(FigurePoint("Player creature 0"));
		Assert.Contains("Zomon/battleScene/skillBox/Charges/Text: Charges: 0/6", Commands.Screen());
	}

	// The first board's last monster is the dungeon's boss; the basic ball never catches.
	void BossOnTheFirstBoard()
	{
		UseSeed(seed => {
			seed["dungeon_content"]["1"]["boards"][0]["boss_zomon_index"] = 1;
			seed["tables"]["vip"]["rows"][0][2] = 0.0;
		});
	}

	[Fact]
	public void ABeatenBossIsCapturedWithTheBallsThePlayerHasOrBuys()
	{
		BossOnTheFirstBoard();
		ToFirstBattle();
		RollUntilTheEnd();

		Assert.Contains("Zomon/popup/FrameRoot/Frame/Capture/Title: Batwing", Commands.Screen());
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Capture/BasicChance: 0% Chance", Commands.Screen());
		// No air ball: the type button offers to buy one; No goes back to the capture.
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 2");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Exchange for 20 Jewels?", Commands.Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Capture/Title: Batwing", Commands.Screen());
		// The basic ball fails and the dialog comes back; the master ball catches.
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 6");
		Assert.Contains("Entering state CAPTURE_FAILURE", output.ToString());
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Capture/Title: Batwing", Commands.Screen());
		Assert.Equal(4, Player.ItemCount(Item.Type.BALL_B));
		Play("call Zomon/popup Popup.ExtraButtonPressed\nwait 8");
		Assert.Contains("Entering state CAPTURE_SUCCESS", output.ToString());
		Assert.Contains("Zomon/figureViewerOverlay/Top/Label: Batwing", Commands.Screen());
		Assert.Equal(0, Player.ItemCount(Item.Type.BALL_M));
		Assert.Equal(2, Player.Inventory.Values.Count(z => z.Creature.name == "Batwing"));
	}

	[Fact]
	public void APauseDuringTheCoinTossLetsThePlayerLeaveButNotOnceTheRollIsOffered()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Quest\nwait 3");
		EnterDungeon("dungeon_1");
		FightAMonster();

		// Paused in the coin toss: Leave, then No: back to the battle.
		Play("call " + Battle + "Pause\nwait 1");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Beware! Any rewards would be lost if you leave the dungeon!", Commands.Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 1");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Leave Dungeon", Commands.Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed");
		WaitForRoll();
		Assert.Contains("Zomon/battleScene/button/buttonLabel: Roll", Commands.Screen());
		// Once the roll is offered, pause is refused.
		Play("call " + Battle + "Pause\nwait 1");
		Assert.False(Shows("Frame/Message/Title: Pause"));
		RollUntilTheEnd();
		TapBattle();

		// The next battle's pause: Leave, Yes: the dungeon is left for the map.
		FightAMonster();
		Play("call " + Battle + "Pause\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 4");
		Assert.False(InBattle);
		Assert.Contains("Zomon/mapRoot/contentDungeons/dungeon_1/Background/Text: Misty Shore", Commands.Screen());
	}

	[Fact]
	public void AnEventDungeonOnTheSpecialMapEndsWithEventCoinsAndPoints()
	{
		EventBossOnTheFirstBoard(5, 1);
		PlayFirstGameWithFacebook();
		Play(EventDungeon);

		Assert.Contains("Zomon/popup/FrameRoot/Frame/DungeonInfo/Layout/Event Title/Name: Magma Rising Magma Rift", Commands.Screen());
		Assert.True(Shows("Event Title/Remaining: Expires in 29d"));
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 4");
		FightAMonster();
		RollUntilTheEnd();
		// The beaten event boss can be captured; the player skips it.
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Capture/Title: Froggle", Commands.Screen());
		Play("call Zomon/popup Popup.XButtonPressed\nwait 3");
		TapBattle();
		Play("wait 3");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/DungeonInfo/Layout/Event Results/Coins: 40", Commands.Screen());
		Assert.Contains("Zomon/popup/FrameRoot/Frame/DungeonInfo/Layout/Event Results/Points: 100", Commands.Screen());
		Assert.Contains("Zomon/backgroundMapRoot/eventBar/Panel/Points: 100 points", Commands.Screen());
	}

	[Fact]
	public void ABossThatLivesIsSharedAndFoughtAgainUntilTheEnergyRunsOut()
	{
		EventBossOnTheFirstBoard(12, 20, 20);
		PlayFirstGameWithFacebook();
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 4");
		FightAMonster();
		RollUntilTheEnd();
		Assert.Contains("Zomon/battleScene/yourTurnFrame: YOU LOSE", Commands.Screen());
		TapBattle();
		Play("wait 3");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: The boss lives!", Commands.Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3");

		// The event dungeon now opens the boss: Fight (energy 20 of 25), then the battle is left.
		Play(EventDungeon);
		Assert.Contains("Zomon/popup/FrameRoot/Frame/EventBossFight/Contents/Boss Info/Status: You found a special event boss!", Commands.Screen());
		Assert.Contains("Zomon/popup/FrameRoot/Frame/EventBossFight/Buttons/Fight/Price: x20  Fight!", Commands.Screen());
		Play("call Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		Assert.True(InBattle);
		Play("call " + Battle + "Pause\nwait 1");
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Beware! Any rewards would be lost if you leave the battle!", Commands.Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 4");
		Assert.False(InBattle);
		Assert.Equal(5, Player.Energy);

		// Another fight: not enough energy left.
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		Assert.False(InBattle);
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Title: Not Enough Energy", Commands.Screen());
	}

	[Fact]
	public void ABeatenBossIsClaimedAndTheEventDungeonOpensAgain()
	{
		EventBossOnTheFirstBoard(5, 1);
		PlayFirstGameWithFacebook();
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 4");
		FightAMonster();
		RollUntilTheEnd();
		Play("call Zomon/popup Popup.XButtonPressed\nwait 3");
		TapBattle();
		Play("wait 3\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		while (Shows("Frame/LevelUp/"))
			Play("call Zomon/popup Popup.RightButtonPressed\nwait 2");

		Play(EventDungeon);
		Assert.Contains("Zomon/popup/FrameRoot/Frame/EventBossFight/Status2: The boss has been defeated!", Commands.Screen());
		Assert.Contains("Zomon/popup/FrameRoot/Frame/EventBossFight/Buttons/Close/Label: Claim", Commands.Screen());
		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 3");
		Play(EventDungeon);
		Assert.False(Shows("Frame/EventBossFight/"));
		Assert.Contains("Zomon/popup/FrameRoot/Frame/DungeonInfo/Layout/Event Title/Name: Magma Rising Magma Rift", Commands.Screen());
	}

	// A later start of a Facebook player's program on its data folder, on the special map.
	void StartAgain(string token, string folder = null)
	{
		FB.Logout();
		FB.TestToken = token;
		Start(server, folder).Execute("wait 3");
		Play("tap mainMenuToggle/Quest\nwait 3\ntap \"Special Dungeons Toggle\"\nwait 3");
	}

	[Fact]
	public void ABossThatAnAllyIsFightingIsBusyUntilTheAllysBattleEnds()
	{
		EventBossOnTheFirstBoard(12, 20);
		// The ally: a new Facebook player on a data folder of its own.
		string ally = Path.Combine(dataFolder, "ally");
		PlayFirstGameWithFacebook(ally);
		string allyToken = FB.TestToken, allyCode = Player.SearchCode;
		// The owner asks the ally for an alliance by its code, finds the boss, loses and shares it.
		PlayFirstGameWithFacebook();
		string ownerToken = FB.TestToken, owner = "UID" + Player.ID + ": " + Player.Name;
		Play("tap mainMenuToggle/Friends\nwait 3\ncall userListScreen UserListScreen.GetAllies\nwait 1\ntype Zomon/popup/FrameRoot/Frame/SearchUser/InputField " + allyCode
			+ "\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2\ntap mainMenuToggle/Quest\nwait 3\ntap \"Special Dungeons Toggle\"\nwait 3\n"
			+ EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 4");
		FightAMonster();
		RollUntilTheEnd();
		TapBattle();
		Play("wait 3\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");

		// The ally accepts; its next start sees the shared boss, whose map icon opens it: Fight, then the program is left mid-battle.
		StartAgain(allyToken, ally);
		Play("tap mainMenuToggle/Friends\nwait 3\ntap \"userListScreen/Viewport/contents/" + owner + "/prefab(Clone)/AcceptRequest\"\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 3");
		FightTheAllysBoss(allyToken, ally);

		// The owner's Fight: the boss is busy.
		StartAgain(ownerToken);
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		Assert.False(InBattle);
		Assert.Contains("Zomon/popup/FrameRoot/Frame/Message/Description: Sorry, but the boss seems to be busy fighting with an ally!", Commands.Screen());

		// Once the ally's next battle on it is left (pause, Leave), the owner fights it again.
		FightTheAllysBoss(allyToken, ally);
		Play("call " + Battle + "Pause\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.RightButtonPressed\nwait 4");
		StartAgain(ownerToken);
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		Assert.True(InBattle);
	}

	// The ally's program started anew; a tap on the owner's boss icon on the special map opens the boss, Fight.
	void FightTheAllysBoss(string token, string folder)
	{
		StartAgain(token, folder);
		Play("tap \"dungeon_300/playerIconObject(Clone)\"\nwait 2\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 3");
		Assert.True(InBattle);
	}

	[Fact]
	public void TheEventLeaderboardShowsRanksRulesAndRewards()
	{
		PlayFirstGameWithFacebook();
		Play("call Zomon Zomon.EventRanksButtonPressed\nwait 3");

		Assert.Contains("Zomon/eventLeaderboardsScreen/eventFinishesLabel: Event ends in 29 days", Commands.Screen());
		Assert.Contains("Zomon/eventLeaderboardsScreen/contents/rankLinePrefab(Clone)/Line/Player: " + Player.Name, Commands.Screen());
		Play("call Zomon/eventLeaderboardsScreen EventLeaderboardScreen.TabButtonPressed 1\nwait 2");
		Assert.Contains("Data received for tab TOP_RANKS", output.ToString());
		Assert.Contains("Zomon/eventLeaderboardsScreen/contents/rankLinePrefab(Clone)/Line/Position: 1", Commands.Screen());
		Play("call Zomon/eventLeaderboardsScreen EventLeaderboardScreen.RulesButtonPressed\nwait 3");
		Assert.Contains("Zomon/helpContentsScreen/topicTitle: Special Events", Commands.Screen());
		Play("call Zomon Zomon.Back\nwait 3\ncall Zomon/eventLeaderboardsScreen EventLeaderboardScreen.RewardsButtonPressed\nwait 3");
		Assert.True(Shows("Champion"));
	}

	// Rules the battles rest on: the coin toss decides who rolls first, and each face of a figure's
	// first type that the player rolls adds one charge to its skill.
	[Fact]
	public void TheCoinTossDecidesWhoRollsFirstAndTheFiguresTypeFacesChargeItsSkill()
	{
		EventBossOnTheFirstBoard(12, 5);
		PlayFirstGameWithFacebook();
		Play(EventDungeon + "\ncall Zomon/popup Popup.RightButtonPressed\nwait 3\ncall Zomon Zomon.DungeonTeamChoosed 0\nwait 4");
		FightAMonster();
		WaitForRoll();

		string battle = output.ToString().Substring(output.ToString().LastIndexOf("Entering state COIN_TOSS"));
		string afterToss = Regex.Matches(battle, @"Entering state (\w+)")[1].Groups[1].Value;
		Assert.Equal(Shows("youGoFirstLabel: You go first") ? "PLAYER_ROLL_BUTTON" : "ENEMY_WAITING_FOR_DICE", afterToss);

		Play("call " + Battle + "ButtonPressed");
		WaitForRoll();
		string rolled = Regex.Match(output.ToString(), @"Server roll received, expected results: ([A-Z,]+)").Groups[1].Value;
		TapBattle(FigurePoint("Player creature 0"));
		Assert.Contains("Zomon/battleScene/skillBox/Charges/Text: Charges: " + rolled.Split(',').Count(face => face == "W") + "/6", Commands.Screen());
	}

	[Fact]
	public void AColiseumBattleFieldsSeveralEnemiesAndATapPicksTheTarget()
	{
		UseSeed(seed => seed["new_account"]["level"] = 3);
		PlayFirstGame();
		Play("call Zomon Zomon.ShowColiseum\nwait 3\ntap \"Level 1/Foe Team/Button\"\nwait 3");
		WaitForRoll();

		Assert.Contains(Commands.Objects(), o => o.Contains("/figures/Enemy creature 0: Froggle "));
		string batwing = FigurePoint("Enemy creature 1: Batwing");
		string attacks = "";
		// A tap on an enemy targets it (a second tap would let it go again).
		TapBattle(batwing);
		for (int turn = 0; turn < 6 && attacks.Length == 0 && Shows("buttonLabel: Roll"); turn++) {
			int from = output.ToString().Length;
			Play("call " + Battle + "ButtonPressed");
			WaitForRoll();
			string played = output.ToString().Substring(from);
			attacks = string.Join("\n", Regex.Matches(played.Substring(0, played.IndexOf("Enemy team after player attacks")), @"\w+ vs \w+:").Select(m => m.Value));
		}
		Assert.NotEqual("", attacks);
		Assert.All(attacks.Split('\n'), attack => Assert.EndsWith(" vs Batwing:", attack));
	}
}
