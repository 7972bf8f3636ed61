using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// The screens of the main scene as the scene holds them: each that Zomon shows and hides has its
		// AutoHide and Animator at its root, the lists their viewport and grid sizes, and the scene's one main
		// camera serves the board, the battle and the tutorial.
		static partial void BuildScreens(Zomon zomon)
		{
			foreach (GameObject screen in new GameObject[] {
				zomon.mapRoot, zomon.mapOverlay, zomon.backgroundMapRoot, zomon.bottomBar, zomon.topBar.gameObject,
				zomon.zomonsMenuOverlay, zomon.teamEditor.gameObject, zomon.inventoryScreen.gameObject,
				zomon.runeInventoryScreen.gameObject, zomon.diceInventoryScreen.gameObject, zomon.itemInventoryScreen.gameObject,
				zomon.charmScreen.gameObject, zomon.enhanceScreen.gameObject, zomon.evolveScreen.gameObject,
				zomon.engraveScreen.gameObject, zomon.userListScreen.gameObject, zomon.specializedShopScreen.gameObject,
				zomon.shopScreen.gameObject, zomon.giftsScreen.gameObject, zomon.helpTopicsScreen.gameObject,
				zomon.helpContentsScreen.gameObject, zomon.pvpScreen.gameObject, zomon.pvpLeaderboardsScreen.gameObject,
				zomon.pvpRewardsScreen.gameObject, zomon.eventLeaderboardsScreen.gameObject, zomon.eventRewardsScreen.gameObject,
				zomon.coliseumScreen.gameObject, zomon.mailboxScreen.gameObject, zomon.imConversationsScreen.gameObject,
				zomon.imMessagesScreen.gameObject, zomon.gachaOverlay, zomon.credits.gameObject, zomon.selectStartupTeam.gameObject }) {
				if (screen.GetComponent<AutoHide>() == null)
					screen.AddComponent<AutoHide>();
				if (screen.GetComponent<Animator>() == null)
					screen.AddComponent<Animator>();
			}
			// Saved inactive: shown only through its AutoHide.
			zomon.engraveScreen.gameObject.SetActive(false);
			// The main menu's tabs are part of the bottom bar; the loading message part of the overlay's panel.
			zomon.mainMenuToggle.transform.SetParent(zomon.bottomBar.transform, false);
			zomon.loadingOverlay.messageLabel.transform.SetParent(zomon.loadingOverlay.visibleComponents.transform, false);
			zomon.loadingOverlay.visibleComponents.AddComponent<AutoHide>();

			// Scrolling lists: a viewport of 1000x1400 holding the contents grid.
			List(zomon.inventoryScreen.contents, 5, 200, 240);
			List(zomon.diceInventoryScreen.contents, 5, 200, 240);
			List(zomon.itemInventoryScreen.contents, 5, 200, 240);
			List(zomon.runeInventoryScreen.contents, 5, 200, 240);
			List(zomon.shopScreen.contents, 3, 320, 400);
			List(zomon.specializedShopScreen.contents, 3, 320, 400);
			List(zomon.userListScreen.contents, 1, 1000, 200);
			Viewport(zomon.giftsScreen.contents);

			GameObject camera = new GameObject("Main Camera");
			camera.transform.SetParent(zomon.transform, false);
			camera.tag = "MainCamera";
			camera.AddComponent<PhysicsRaycaster>();
			foreach (Component user in new Component[] { zomon.dungeonBoard.mainCamera, zomon.battleScene.mainCamera, zomon.tutorial.mainCamera })
				Object.Destroy(user.gameObject);
			zomon.dungeonBoard.mainCamera = zomon.battleScene.mainCamera = zomon.tutorial.mainCamera = camera.GetComponent<Camera>();
		}

		static void List(Transform contents, int columns, float cellWidth, float cellHeight)
		{
			Viewport(contents);
			GridLayoutGroup grid = contents.GetComponent<GridLayoutGroup>();
			grid.constraintCount = columns;
			grid.cellSize = new Vector2(cellWidth, cellHeight);
		}

		static void Viewport(Transform contents)
		{
			RectTransform viewport = new GameObject("Viewport").AddComponent<RectTransform>();
			viewport.SetParent(contents.parent, false);
			viewport.sizeDelta = new Vector2(1000, 1400);
			contents.SetParent(viewport, false);
		}
	}
}
