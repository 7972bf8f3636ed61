using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The guided tutorial (job 61) played as a new guest does: each step's message frame tapped when it
/// asks for a tap, else what the hand points at tapped (a button, a tab, a board block or a figure).
/// </summary>
public class TutorialTests : PlayedGame
{
	const string Battle = "Zomon/battleScene BattleScene.";

	string State { get { return Regex.Matches(output.ToString(), @"\[TUTORIAL\] Entering state (\w+)").Last().Groups[1].Value; } }

	static string PathOf(Transform t)
	{
		return t.parent == null ? "/" + t.name : PathOf(t.parent) + "/" + t.name;
	}

	static string Point(GameObject target)
	{
		Vector3 p = Camera.main.WorldToScreenPoint(target.transform.position);
		return (int)p.x + "," + (int)p.y;
	}

	// What the tutorial asks for now: its frame's tap, or a tap on what its hand points at.
	void DoWhatTheTutorialAsks()
	{
		Tutorial tutorial = Tutorial.Instance;
		GameObject target = tutorial.handTarget;
		if (target == null && !tutorial.tapToContinue && Zomon.Popup.IsVisible())
			// No hand on a dialog: a capture that failed is skipped, any other dialog is closed by its right button.
			Play("call Zomon/popup Popup." + (Zomon.Popup.GetCurrentDialog() is Popup.CaptureDialog ? "X" : "Right") + "ButtonPressed\nwait 3");
		else if (Zomon.Instance.battleScene.gameObject.activeInHierarchy && !tutorial.tapToContinue && (target == null || target == Zomon.Instance.battleScene.button.gameObject)) {
			// The roll button when it shows, else a tap on the scene (past the battle's end and its rank).
			bool roll = Zomon.Instance.battleScene.button.gameObject.activeInHierarchy;
			Play(roll ? "call " + Battle + "ButtonPressed\nwait 6" : "call " + Battle + "UserTap 540,960\ncall " + Battle + "PointerUp 540,960\nwait 2");
		} else if (target != null && target.transform.parent.parent == Zomon.Instance.battleScene.skillBox)
			Play("call " + Battle + "SkillBox" + target.name + "ButtonPressed\nwait 4");
		else if (target != null && target.transform.parent == Zomon.Instance.battleScene.figures)
			Play("call " + Battle + "UserTap " + Point(target) + "\ncall " + Battle + "PointerUp " + Point(target) + "\nwait 2");
		else if (target != null && PathOf(target.transform).StartsWith(PathOf(Zomon.Instance.gachaScreen.transform) + "/"))
			Play("call gachaScreen GachaScreen.OnTouch " + Point(target) + "\nwait 3");
		else if (tutorial.tapToContinue)
			Play("call Zomon/tutorial Tutorial.FrameTouched\nwait 3");
		else if (target != null && PathOf(target.transform).StartsWith(PathOf(Zomon.Popup.frame) + "/"))
			// The dialog buttons: Left (basic ball), Right (confirm, start), Extra (master ball) and the creature dialog's Select.
			Play("call Zomon/popup Popup." + (target.name == "Basic" ? "LeftButtonPressed" : target.name == "Master" ? "ExtraButtonPressed"
				: target.transform.parent.parent.name == "Creature" ? "OnSelectButtonPressed" : "RightButtonPressed") + "\nwait 4");
		else if (target != null && tutorial.handTargetIsDungeon)
			Play("tap \"" + PathOf(target.transform) + "/Start Button\"\nwait 3");
		else if (target != null && target.name == "NextLevel Button")
			// Held until the level is reached.
			Play("call \"" + PathOf(target.transform) + "\" EventTrigger.OnPointerDown 0,0\nwait 5\ncall \"" + PathOf(target.transform) + "\" EventTrigger.OnPointerUp 0,0\nwait 3");
		else if (target != null && (target.GetComponent<Button>() != null || target.GetComponent<Toggle>() != null))
			Play("tap \"" + PathOf(target.transform) + "\"\nwait 3");
		else if (target != null && Zomon.Instance.dungeonBoard.gameObject.activeInHierarchy)
			Play("call Zomon/dungeonBoard DungeonBoard.UserClick " + Point(target) + "\nwait 3");
		else if (Zomon.Instance.dungeonBoard.gameObject.activeInHierarchy) {
			// No hand: the next closed block towards the board's monster (left of the stairs), the monster, the key, the stairs.
			string block = Commands.Objects().Where(o => o.Contains("/contents/block")).OrderByDescending(o => int.Parse(o.Substring(o.LastIndexOf(' ') + 1).Split(',')[0])).FirstOrDefault();
			GameObject monster = Zomon.DungeonBoard.GetAnyEnemyMonster(), key = Zomon.DungeonBoard.GetPickableKey(), stairs = Zomon.DungeonBoard.GetPickableDoor();
			string point = block != null ? block.Substring(block.LastIndexOf(' ') + 1) : Point(monster ?? key ?? stairs);
			Play("call Zomon/dungeonBoard DungeonBoard.UserClick " + point + "\nwait 3");
		} else if (target == null && Zomon.CurrentScreen == Zomon.Screen.GACHA && !tutorial.disableInput)
			// The pulled creature's viewer, left by its back button.
			Play("call gachaScreen GachaScreen.BackButtonPressed\nwait 3");
		else if (Zomon.CurrentScreen == Zomon.Screen.FIGURE_VIEWER)
			Play("call Zomon Zomon.FigureViewerBackButtonPressed\nwait 3");
		else {
			output.WriteLine("# " + State + " " + (target == null ? "" : PathOf(target.transform)) + " " + Zomon.CurrentScreen);
			Play("wait 2");
		}
	}

	[Fact]
	public void Job61_ANewGuestPlaysTheTutorialToItsEnd()
	{
		UseSeed(seed => seed["new_account"]["in_tutorial"] = true);
		Start(server);
		Play("wait 3\ncall Zomon Zomon.ConnectAsGuest\nwait 1\ncall Zomon/selectStartupTeam SelectStartupTeam.SelectTeam 0\nwait 1\n"
			+ "call Zomon Zomon.CreateNewUser\nwait 4");

		bool refused = false;
		for (int step = 0; step < 400 && Tutorial.Active; step++) {
			if (State == "DUNGEON_1_TAP_BLOCK" && !refused) {
				// A block far from the highlighted one (the board's first column) is refused: it stays closed.
				Assert.Contains(Commands.Objects(), o => o.Contains("/contents/block") && o.EndsWith(" 266,935"));
				Play("call Zomon/dungeonBoard DungeonBoard.UserClick 266,935\nwait 2");
				Assert.Equal("DUNGEON_1_TAP_BLOCK", State);
				Assert.Contains(Commands.Objects(), o => o.Contains("/contents/block") && o.EndsWith(" 266,935"));
				refused = true;
			}
			// The highlighted second block brings out the enemy, which guards the key: none to pick before the battle, one after.
			if (State == "DUNGEON_1_ENEMY_APPEARS")
				Assert.True(Zomon.DungeonBoard.GetAnyEnemyMonster() != null && Zomon.DungeonBoard.GetAnyPickable(Prize.Type.KEY) == null);
			if (State == "DUNGEON_1_KEY")
				Assert.True(Tutorial.Instance.handTarget != null && Tutorial.Instance.handTarget == Zomon.DungeonBoard.GetPickableKey());
			// The new member the hand chose is in the team once its dialog's Select is pressed.
			long member = State == "TEAM_EDIT_CONFIRM_ZOMON" ? Player.GetFirstNonEquippedCreatureID() : 0;
			DoWhatTheTutorialAsks();
			if (member != 0)
				Assert.Contains(member, Player.Teams[0].members);
		}

		string log = string.Join("\n", output.ToString().Split('\n').Where(l => !l.StartsWith("> wait") && !l.StartsWith("> call Zomon/battleScene") && !l.StartsWith("[Log] Entering state") && !l.StartsWith("[Log] Roll") && !l.Contains("team after") && !l.Contains("hit targets") && !l.Contains("figure ") && !l.Contains(" damage") && !l.Contains("Local notification")));
		Assert.True(State == "FINISH", log.Substring(System.Math.Max(0, log.Length - 5000)));
		Assert.True(refused);
		// The player's screens are free again, and the server was told: the next start resumes outside the tutorial.
		Play("wait 2\ntap mainMenuToggle/Zomons\nwait 2\ncall Zomon Zomon.ShowTeamEditor\nwait 2");
		Assert.Equal(Zomon.Screen.TEAM_EDITOR, Zomon.CurrentScreen);
		Start(server).Execute("wait 5");
		Assert.False(Tutorial.Active);
		Assert.False(Player.InTutorial);
		Assert.Equal(Zomon.Screen.ZOMONS, Zomon.CurrentScreen);
	}
}
