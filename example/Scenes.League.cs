using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// The League and Coliseum screens' scene content: the five team pages of their team scrollers
		// (four creature slots with a level label, five dice slots), the League's three rival frames,
		// rank and league backgrounds, the Coliseum level template's foe slots; the friends list's empty panel.
		static partial void BuildLeague(Zomon zomon)
		{
			// League
			PVPScreen pvp = zomon.pvpScreen;
			LeagueTeamPages(pvp.teamScroller, pvp.teamContainers);
			pvp.teamScroller.leftArrow = pvp.teamScroller.transform.Find("Left Arrow");
			pvp.teamScroller.rightArrow = pvp.teamScroller.transform.Find("Right Arrow");
			for (int i = 0; i < 3; i++) {
				int index = i;
				Transform foe = new GameObject(i == 0 ? "PVP Foe" : "PVP Foe (" + i + ")").transform;
				foe.SetParent(pvp.transform.Find("Bottom/Contents/Inside"), false);
				foreach (string part in new[] { "Slot", "Rank", "Label", "Button", "Wait" })
					foe.Find(part);
				foe.Find("Slot/Level").gameObject.AddComponent<Text>();
				foe.Find("Label").gameObject.AddComponent<Text>();
				foe.Find("Button").gameObject.AddComponent<HoldButton>().onClick.AddListener(() => pvp.FightButtonPressed(index));
				pvp.foeContainers.Add(foe);
			}
			for (int rank = 0; rank <= 20; rank++)
				pvp.rankBackgrounds.Add(LeagueArt("rank " + rank));
			foreach (string league in new[] { "Air", "Earth", "Fire", "Water" })
				pvp.leagueBackgrounds.Add(LeagueArt("league " + league));

			// Coliseum
			ColiseumScreen coliseum = zomon.coliseumScreen;
			LeagueTeamPages(coliseum.teamScroller, coliseum.teamContainers);
			coliseum.teamScroller.transform.SetParent(coliseum.teamContainer, false);
			coliseum.teamScroller.leftArrow = coliseum.teamLeftArrow;
			coliseum.teamScroller.rightArrow = coliseum.teamRightArrow;
			for (int slot = 0; slot < 4; slot++)
				coliseum.levelPrefab.Find("Foe Team/Content/Team Slot " + slot + "/Level").gameObject.AddComponent<Text>();

			// Friends: the player's code shows in the panel of an empty list.
			zomon.userListScreen.emptyFriendsUserCode.transform.SetParent(zomon.userListScreen.emptyFriendsPanel.transform, false);
		}

		// Five pages of a team scroller, one team each.
		static void LeagueTeamPages(HorizontalScrollSnap scroller, System.Collections.Generic.List<Transform> pages)
		{
			Transform contents = scroller.transform.Find("Teams");
			scroller.ScreensContainer = scroller.ScrollerContents = contents;
			scroller.Screens = 5;
			scroller.StartingScreen = 1;
			for (int team = 0; team < 5; team++) {
				Transform page = contents.Find("Team " + team);
				for (int slot = 0; slot < 4; slot++)
					page.Find("Team Slot " + slot + "/Level").gameObject.AddComponent<Text>();
				for (int dice = 1; dice <= 5; dice++)
					page.Find("Dice Team Slot " + dice);
				pages.Add(page);
			}
		}

		static Sprite LeagueArt(string name)
		{
			Sprite sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
			sprite.name = name;
			return sprite;
		}
	}
}
