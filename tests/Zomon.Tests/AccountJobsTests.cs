/*
 * Plays the account and background flows end to end against the test server. Each test starts from
 * a first game, a wiped machine or a Facebook or guest player made by the helpers below. It drives
 * the program with script lines given to Play or Start(server).Execute (tap, call, type, push and
 * wait), one command per line. It then checks the lines Commands.Screen() lists, the stored
 * PlayerPrefs, the output log or Player fields. The helpers must run in order: FacebookPlayer
 * before Guest, and FB.TestToken set again before the next Facebook connect.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// The account and background jobs as a player plays them (jobs.md J1-J8, J10, J58-J60, J62, J63):
/// data update, Facebook sign-in and linking, navigation, VIP, settings, help, credits, push and
/// local notifications, the debug panel.
/// </summary>
public class AccountJobsTests : PlayedGame
{
	/// <summary>
	/// Path prefix of the popup frame; a check appends the dialog's child path, for example Dialog
	/// + "Message/Title: New data available" to match one screen line.
	/// </summary>
	const string Dialog = "Zomon/popup/FrameRoot/Frame/";

	static bool Shows(string path)
	{
		return GameObject.Find(path) != null;
	}

	void SetDataVersion(string version)
	{
		// Rewrites seed.json in the data folder in place, setting settings.data_version; the tests
		// call it after the first game, so the game started with an older version.
		string path = Path.Combine(dataFolder, "seed.json");
		JsonObject seed = JsonNode.Parse(File.ReadAllText(path)).AsObject();
		seed["settings"]["data_version"] = version;
		File.WriteAllText(path, seed.ToJsonString());
	}

	/// <summary>The stored preferences wiped, as on a new phone.</summary>
	void ForgetThisMachine()
	{
		// The engine is reset, then playerprefs.json is deleted if present, so the next start has
		// no stored connection, like a new phone.
		EngineHost.Reset();
		if (File.Exists(Path.Combine(dataFolder, "playerprefs.json")))
			File.Delete(Path.Combine(dataFolder, "playerprefs.json"));
	}

	/// <summary>A start of the program as a new player (no stored connection).</summary>
	void StartAsNewPlayer()
	{
		ForgetThisMachine();
		Start(server).Execute("wait 3");
	}

	/// <summary>A Facebook player of the given level: a new start, the Facebook button, no account yet, a startup team.</summary>
	string FacebookPlayer(string token, int level)
	{
		FB.TestToken = token;
		StartAsNewPlayer();
		// The first call connects through Facebook, team 2 is picked and the user is created, then
		// "type GODModeLevel" fills the debug field that GODModeChangeLevel applies.
		Play("call Zomon Zomon.ConnectUsingFacebook\nwait 2\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 2\nwait 1\n"
			+ "call Zomon Zomon.CreateNewUser\nwait 3\ntype GODModeLevel " + level + "\ncall Zomon Zomon.GODModeChangeLevel\nwait 1");
		// Facebook is logged out at the end, so callers that connect through Facebook again set
		// FB.TestToken afresh first.
		FB.Logout();
		return Player.Name;
	}

	/// <summary>A new guest of the given level on this machine.</summary>
	string Guest(int level)
	{
		// The wipe comes before PlayFirstGame, so the guest is a new account and not the player
		// made just before.
		ForgetThisMachine();
		PlayFirstGame();
		Play("type GODModeLevel " + level + "\ncall Zomon Zomon.GODModeChangeLevel\nwait 1");
		return Player.Name;
	}

	// J1
	[Fact]
	public void NewDataOnTheServerSendsThePlayerToTheDownloadAndBackIntoTheGame()
	{
		UseSeed(seed => { });
		PlayFirstGame();
		// The version is raised to "2" only after the first game, so the next tab that checks the
		// data sees a change.
		SetDataVersion("2");

		Play("tap mainMenuToggle/Quest\nwait 2\ntap mainMenuToggle/Zomons\nwait 2");
		Assert.Contains(Dialog + "Message/Title: New data available", Commands.Screen());

		// Closing the dialog with X leads to the download; after the waits the test expects
		// version "2", the same player name and the first dungeon's name.
		Play("call Zomon/popup Popup.XButtonPressed\nwait 8\ntap mainMenuToggle/Quest\nwait 2");
		Assert.Equal("2", Message.DataVersion);
		Assert.Contains("Zomon/topBar/playerNameLabel: " + Player.Name, Commands.Screen());
		Assert.Contains("Zomon/mapRoot/contentDungeons/dungeon_1/Background/Text: Misty Shore", Commands.Screen());
	}

	[Fact]
	public void NewDataIsCheckedOnlyBeforeQuestsZomonsAndLeague()
	{
		UseSeed(seed => { });
		PlayFirstGame();
		SetDataVersion("2");

		// Friends and Shop open without the new-data dialog; League brings it up.
		Play("tap mainMenuToggle/Friends\nwait 2\ntap mainMenuToggle/Shop\nwait 2");
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("New data available"));
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/shopScreen/"));

		Play("tap mainMenuToggle/League\nwait 2");
		Assert.Contains(Dialog + "Message/Title: New data available", Commands.Screen());
	}

	// J3 (and J4 with Facebook): an unknown Facebook user picks a team; the next start signs in through Facebook.
	[Fact]
	public void FacebookPlayerWithoutAnAccountPicksATeamAndIsSignedInThroughFacebookNextTime()
	{
		string name = FacebookPlayer("fb-j3", 1);
		Assert.Equal("facebook", PlayerPrefs.GetString("connection"));

		// The same token on a second start is expected to sign the same player in through
		// Facebook.
		FB.TestToken = "fb-j3";
		Start(server).Execute("wait 3");
		Assert.Contains("Zomon/topBar/playerNameLabel: " + name, Commands.Screen());
	}

	[Fact]
	public void FacebookLoginThatFailsAsksAgain()
	{
		StartAsNewPlayer();
		Play("call Zomon Zomon.ConnectUsingFacebook\nwait 2");

		// The test expects the failure in the log, the Facebook-or-guest choice shown again and
		// the stored connection left at "ask".
		Assert.Contains("Facebook login failed", output.ToString());
		Assert.True(Shows(Dialog + "FacebookOrGuest"));
		Assert.Equal("ask", PlayerPrefs.GetString("connection"));
	}

	// J5
	[Fact]
	public void GuestLinkingToAFacebookAccountInUsePicksItAndPlaysAsIt()
	{
		string facebook = FacebookPlayer("fb-j5", 3);
		Guest(4);
		// A level 3 Facebook account, then a level 4 guest on this machine; the token is set again
		// because FacebookPlayer logged out.
		FB.TestToken = "fb-j5";

		Play("tap mainMenuToggle/Quest\nwait 2\ntap \"Special Dungeons Toggle\"\nwait 1");
		Assert.True(Shows(Dialog + "FacebookOrGuest"));
		Play("call Zomon Zomon.ConnectUsingFacebook\nwait 2");
		// The conflict dialog lists the Facebook account as User 2 at Level 3; the right button
		// picks it.
		Assert.Contains(Dialog + "FacebookConflict/Layout/Users/User 2/Level: Level 3", Commands.Screen());

		Play("call Zomon/popup Popup.RightButtonPressed\nwait 2");
		Assert.Contains("Zomon/topBar/playerNameLabel: " + facebook, Commands.Screen());
		Assert.Equal("facebook", PlayerPrefs.GetString("connection"));
	}

	[Fact]
	public void KeepingTheGuestInAConflictMovesFacebookToTheGuest()
	{
		FacebookPlayer("fb-keep", 3);
		string guest = Guest(4);
		FB.TestToken = "fb-keep";

		// The left button keeps the guest; the new start below still shows the guest, so the
		// Facebook sign-in now leads to it.
		Play("call Zomon Zomon.ConnectUsingFacebook\nwait 2\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains("Zomon/topBar/playerNameLabel: " + guest, Commands.Screen());

		Start(server).Execute("wait 3");
		Assert.Contains("Zomon/topBar/playerNameLabel: " + guest, Commands.Screen());
	}

	[Fact]
	public void AConflictWithALevelOneGuestLinksTheFacebookAccountWithoutAsking()
	{
		string facebook = FacebookPlayer("fb-auto", 3);
		Guest(1);
		FB.TestToken = "fb-auto";

		// With a level 1 guest no conflict dialog is expected and the Facebook account is played
		// at once.
		Play("call Zomon Zomon.ConnectUsingFacebook\nwait 3");
		Assert.False(Shows(Dialog + "FacebookConflict"));
		Assert.Contains("Zomon/topBar/playerNameLabel: " + facebook, Commands.Screen());
	}

	// J6
	[Fact]
	public void LostConnectionOffersRetryAndAbort()
	{
		PlayFirstGame();
		// With the server stopped the Quest request fails; the left button of the Connectivity
		// issue dialog gives the abort message.
		server.StopAsync().Wait();

		Play("tap mainMenuToggle/Quest\nwait 6");
		Assert.Contains(Dialog + "Message/Title: Connectivity issue", Commands.Screen());

		Play("call Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Contains(Dialog + "Message/Description: Aborted by the user", Commands.Screen());
	}

	// J7 and J58: settings, then log out with its warning, cancelled once.
	[Fact]
	public void GuestLogsOutFromTheSettingsAfterTheWarning()
	{
		PlayFirstGame();
		// The first left button in the settings opens the logout warning; X cancels it and the
		// connection stays "guest"; the second run presses left twice to confirm, giving "ask".
		Play("call Zomon Zomon.ShowSettings\nwait 2\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1");
		Assert.Contains(Dialog + "ConfirmLogout/Layout/Panel/Description: WARNING! If you log out without being connected to Facebook, your progress will be lost!", Commands.Screen());

		Play("call Zomon/popup Popup.XButtonPressed\nwait 1");
		Assert.Equal("guest", PlayerPrefs.GetString("connection"));

		Play("call Zomon Zomon.ShowSettings\nwait 2\ncall Zomon/popup Popup.LeftButtonPressed\nwait 1\ncall Zomon/popup Popup.LeftButtonPressed\nwait 2");
		Assert.Equal("ask", PlayerPrefs.GetString("connection"));
		Assert.True(Shows(Dialog + "FacebookOrGuest"));
	}

	[Fact]
	public void SavedNotificationSettingsAreSentAndReadBack()
	{
		PlayFirstGame();
		// "Toggle Button 3" switches instant-message notifications off and the right button saves;
		// the flag is then set true locally, and reopening the settings is expected to read false
		// back.
		Play("call Zomon Zomon.ShowSettings\nwait 2\ntap \"Toggle Button 3\"\ncall Zomon/popup Popup.RightButtonPressed\nwait 2");
		Assert.False(global::Settings.remoteNotificationInstantMessages);

		global::Settings.remoteNotificationInstantMessages = true;
		Play("call Zomon Zomon.ShowSettings\nwait 2");
		Assert.False(global::Settings.remoteNotificationInstantMessages);
	}

	// J8
	[Fact]
	public void TabsOpenTheirScreensAndBackReturnsToWhereThePlayerCameFrom()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Friends\nwait 2\ntap mainMenuToggle/Zomons\nwait 2\ncall Zomon Zomon.ShowItemInventory\nwait 2");
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/itemInventoryScreen/"));

		Play("call Zomon Zomon.Back\nwait 2");
		Assert.Contains("Zomon/hintsScroller/sampleTextObject(Clone): Use this screen to edit and improve your team", Commands.Screen());
	}

	[Fact]
	public void AFullInventoryBlocksTheQuests()
	{
		PlayFirstGame();
		// A multiplier of 5 for GODModeGiveMeStuff is expected to fill the inventory, so Quest
		// shows InventoryFull and no map.
		Play("type GODModeMultiplier 5\ncall Zomon Zomon.GODModeGiveMeStuff\nwait 2\ntap mainMenuToggle/Quest\nwait 2");

		Assert.Contains(Commands.Screen(), line => line.StartsWith(Dialog + "InventoryFull/Layout/Info: You have"));
		Assert.DoesNotContain(Commands.Screen(), line => line.StartsWith("Zomon/mapRoot/"));
	}

	// J10
	[Fact]
	public void TheFaceInTheTopBarShowsTheVipLevels()
	{
		PlayFirstGame();
		Play("call Zomon/topBar TopBar.ZomonFaceClicked\nwait 2");
		Assert.Contains(Dialog + "VIPLevels/Remaining: <color=#00FF00>100</color> jewels more to reach VIP 1", Commands.Screen());
	}

	// J59
	[Fact]
	public void HelpTopicsHoldTheRulesOfLeagueColiseumAndEvents()
	{
		PlayFirstGame();
		Play("call Zomon Zomon.ShowHelpTopics\nwait 2");
		Assert.Contains("Zomon/helpTopicsScreen/contents/UID:Special Events/prefab(Clone)/Panel/Title: Special Events", Commands.Screen());

		Play("tap \"UID:Coliseum/prefab(Clone)/Panel/View Button\"\nwait 2");
		Assert.Contains("Zomon/helpContentsScreen/topicTitle: Coliseum", Commands.Screen());
		Assert.Contains("Zomon/helpContentsScreen/contents/UID:Restart/prefab(Clone)/Panel/Title: Restart", Commands.Screen());
	}

	// J60
	[Fact]
	public void CreditsFromTheSettingsRollAndATouchGoesBack()
	{
		PlayFirstGame();
		Play("call Zomon Zomon.ShowSettings\nwait 2\ncall Zomon/popup Popup.ExtraButtonPressed\nwait 3");
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/credits/contents/"));

		Play("call Zomon/credits Credits.OnTouch\nwait 2");
		Assert.DoesNotContain(Commands.Screen(), line => line.StartsWith("Zomon/credits/"));
	}

	// J62
	[Fact]
	public void AChatPushForThePlayerShowsInTheOpenConversation()
	{
		PlayFirstGame();
		// Two chat pushes go out, one to Player.ID and one to Player.ID + 1; only the first may
		// appear in the open conversation, and a local notification 172800 s (48 hours) ahead is
		// expected.
		Play("call Zomon Zomon.ShowInstantMessaging\nwait 2\ntap \"UID:101/prefab(Clone)/Panel/View Button\"\nwait 2\n"
			+ "push type=chat user_id=" + Player.ID + " message_id=77 sender=101 senderName=Aria \"message=Are you there?\" sentAt=1700000000\n"
			+ "push type=chat user_id=" + (Player.ID + 1) + " message_id=78 sender=101 senderName=Aria \"message=Not for you\" sentAt=1700000000\nwait 1");

		Assert.Contains("Zomon/imMessagesScreen/contents/UID:77/prefabReceived(Clone)/Panel/Contents: Are you there?", Commands.Screen());
		Assert.DoesNotContain(Commands.Screen(), line => line.Contains("Not for you"));
		Assert.Contains("[Local notification] scheduled #3 in 172800 s", output.ToString());
	}

	// J63
	[Fact]
	public void TheDebugPanelGivesTheChosenCoins()
	{
		PlayFirstGame();
		int jewels = Player.HardCoins;
		// The Hard toggle picks jewels; 50 is given, then "lots" is expected to give nothing, so
		// the total is jewels + 50.
		Play("tap GODModeCoinsToggleGroup/Hard\ntype GODModeCoins 50\ncall Zomon Zomon.GODModeGiveMeCoins\nwait 1\n"
			+ "type GODModeCoins lots\ncall Zomon Zomon.GODModeGiveMeCoins\nwait 1");

		Assert.Equal(jewels + 50, Player.HardCoins);
	}
}
