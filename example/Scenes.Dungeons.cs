using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// The dungeon screens' scene content: the map-mode toggles and the special map, the info
		// dialog's prize template, the board's prefabs, floor materials and corners.
		static partial void BuildDungeons(Zomon zomon)
		{
			// Map overlay: the normal/special map toggles, one group, each wired to MapModeChange.
			foreach (string name in new[] { "Normal Dungeons Toggle", "Special Dungeons Toggle" }) {
				Toggle toggle = zomon.mapOverlay.transform.Find(name).gameObject.AddComponent<Toggle>();
				toggle.group = zomon.mapModeToggle;
				toggle.isOn = name.StartsWith("Normal");
				toggle.onValueChanged.AddListener(on => zomon.MapModeChange());
			}
			// The special map is the background map.
			zomon.backgroundMapRoot.GetComponent<Map>().isBackgroundMap = true;
			// A map's dungeon icon: its "Selected" clip shows the name plate and the start button, "Unselected" hides them.
			foreach (GameObject map in new[] { zomon.mapRoot, zomon.backgroundMapRoot }) {
				Animator icon = map.GetComponent<Map>().dungeonObject.AddComponent<Animator>();
				foreach (string path in new[] { "Start Button", "Background" }) {
					icon.activations.Add(new StateActivation { state = "Selected", path = path, active = true });
					icon.activations.Add(new StateActivation { state = "Unselected", path = path, active = false });
				}
				// The player icon (also an ally's event boss) is a button with a start button; it and the dungeon
				// icon's event boss (hidden until the event has one) hold a health bar with its mask and a dead mark.
				GameObject player = map.GetComponent<Map>().playerIconObject;
				player.AddComponent<Button>();
				player.transform.Find("Start Button").gameObject.AddComponent<Button>();
				Transform boss = map.GetComponent<Map>().dungeonObject.transform.Find("Button/EventBoss");
				boss.gameObject.SetActive(false);
				foreach (Transform bossIcon in new[] { player.transform, boss }) {
					bossIcon.Find("Health Bar/Mask").parent.gameObject.SetActive(false);
					bossIcon.Find("Dead").gameObject.SetActive(false);
				}
			}

			// Dungeon info dialog: the prize template, copied for each prize.
			zomon.popup.transform.Find("FrameRoot/Frame/DungeonInfo/Layout/Prizes/0");

			// The board: prefabs (kept under an inactive holder, as assets are out of the scene), one
			// placeholder block and one floor material per element.
			DungeonBoard board = zomon.dungeonBoard;
			Transform prefabs = new GameObject("Prefabs").transform;
			prefabs.gameObject.SetActive(false);
			prefabs.SetParent(board.transform, false);
			board.blockEarthPrefabs = new List<GameObject> { Prefab(prefabs, "blockEarth") };
			board.blockFirePrefabs = new List<GameObject> { Prefab(prefabs, "blockFire") };
			board.blockAirPrefabs = new List<GameObject> { Prefab(prefabs, "blockAir") };
			board.blockWaterPrefabs = new List<GameObject> { Prefab(prefabs, "blockWater") };
			board.blockDarknessPrefabs = new List<GameObject> { Prefab(prefabs, "blockDarkness") };
			board.emptyBlockPrefab = Prefab(prefabs, "emptyBlock");
			board.floorEarthMaterials = new List<Material> { new Material((Shader)null) { name = "floorEarth" } };
			board.floorFireMaterials = new List<Material> { new Material((Shader)null) { name = "floorFire" } };
			board.floorAirMaterials = new List<Material> { new Material((Shader)null) { name = "floorAir" } };
			board.floorWaterMaterials = new List<Material> { new Material((Shader)null) { name = "floorWater" } };
			board.floorDarknessMaterials = new List<Material> { new Material((Shader)null) { name = "floorDarkness" } };
			board.floorEarthPrefab = Prefab(prefabs, "floorEarth");
			board.floorFirePrefab = Prefab(prefabs, "floorFire");
			board.floorAirPrefab = Prefab(prefabs, "floorAir");
			board.floorWaterPrefab = Prefab(prefabs, "floorWater");
			board.floorDarknessPrefab = Prefab(prefabs, "floorDarkness");
			// What lies on the board once a block is gone, seen like the blocks.
			board.stairs = Prefab(prefabs, "stairs");
			Prefab(board.stairs.transform, "item_stairs_cover_left");
			Prefab(board.stairs.transform, "item_stairs_cover_right");
			board.coinsSack = Prefab(prefabs, "coinsSack");
			board.potion = Prefab(prefabs, "potion");
			board.chest = Prefab(prefabs, "chest");
			board.key = Prefab(prefabs, "key");
			board.vessel = Prefab(prefabs, "vessel");
			board.corpse = Prefab(prefabs, "corpse");
			// The canvas that holds a monster or an object (potion, dust, dice, rune) standing on the board.
			board.objectCanvasPrefab = Prefab(prefabs, "objectCanvas");
			// The boss's particles, which mark it among the monsters.
			board.bossFX = Prefab(prefabs, "bossFX");
			// The particles of the stairs opening once the key is taken.
			board.doorFX = Prefab(prefabs, "doorFX");
			// The lock on a block next to a monster.
			board.lockPrefab = Prefab(prefabs, "lock");
			// The board's corners (5 columns x 7 rows, one unit apart, the top row farthest away),
			// placed in front of the board camera (OnEnable puts it at (0, -18.61, 89.69), 27.253
			// degrees down, field of view 20).
			board.contents.localPosition = new Vector3(0f, -37f, 125f);
			board.topLeftCoordinate = new Vector3(-2f, 0f, 3f);
			board.topRightCoordinate = new Vector3(2f, 0f, 3f);
			board.bottomLeftCoordinate = new Vector3(-2f, 0f, -3f);
		}

		// A prefab of the board: an object with a renderer under the given parent.
		static GameObject Prefab(Transform parent, string name)
		{
			GameObject prefab = new GameObject(name);
			prefab.transform.SetParent(parent, false);
			prefab.AddComponent<MeshRenderer>();
			return prefab;
		}
	}
}
