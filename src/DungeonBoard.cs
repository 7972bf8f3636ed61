/*
 * Builds one board of a dungeon on a grid, animates it and turns taps on it into game actions.
 * UpdateContents grows a random connected layout, then places the stairs, the board's creatures
 * and its prizes on free layout cells, and switches to the appearing phase. Update raises the
 * blocks; once all are up, it opens the cells beside the stairs and runs a per-block state machine
 * every frame. UserClick picks the tapped block and starts battles, breaks blocks or collects
 * pickables, while ItemOpened and BattleWon receive results from outside and feed new states back
 * into the same machines. Blocks live in currentBlocks and share incX, incY and incZ, so
 * UpdateContents must run before Update or UserClick work on a board.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

/// <summary>
/// Unity calls OnEnable when the board is shown and OnDisable when it is hidden; these switch the
/// camera and the background, and OnEnable builds a new board only when not returning from a
/// battle.
/// </summary>
public class DungeonBoard : MonoBehaviour {

	/// <summary>
	/// Cells outside the layout are INVALID. Layout cells start OUT_OF_RANGE and become CLICKABLE
	/// when an orthogonal neighbour opens; a tap moves them to BLOCK_DISAPPEARING, after which they
	/// end as MONSTER, PICKABLE or OUT.
	/// </summary>
	public enum BlockState {
		EMPTY, OUT_OF_RANGE, CLICKABLE, BLOCK_DISAPPEARING, MONSTER, MONSTER_DISAPPEARING, PICKABLE_APPEARING, PICKABLE, PICKABLE_DISAPPEARING, PICKABLE_GOING_TO_BAG, OUT, OPEN_STAIRS, INVALID
	}

	/// <summary>
	/// Lock overlay for a block next to a visible creature. LOCKING and UNLOCKING fade the lock
	/// over appearSpeedMax seconds, and only UNLOCKED and UNLOCKING blocks accept taps.
	/// </summary>
	public enum LockState {
		UNLOCKED, LOCKING, LOCKED, UNLOCKING
	}

	/// <summary>
	/// Grid cell, where x is the column and y the row, both counted from the top-left corner point.
	/// It serves as a dictionary and hash set key through default struct equality, which compares x
	/// and y.
	/// </summary>
	public struct Coordinate {
		public Coordinate(int X, int Y) {
			this.x = X; this.y = Y;
		}

		public int x, y;

		/// <summary>
		/// True only for the four orthogonal neighbours: (2,3) is adjacent to (1,3) and (2,4), but
		/// not to (3,4) or to itself.
		/// </summary>
		public bool IsAdjacent(Coordinate b) {
			if (this.y == b.y) {
				return this.x == (b.x - 1) || this.x == (b.x + 1);
			} else if (this.x == b.x) {
				return this.y == (b.y - 1) || this.y == (b.y + 1);
			} else return false;
		}

		/// <summary>
		/// True for the eight surrounding cells, diagonals included, and false for the cell itself;
		/// (2,3) is close to (3,4).
		/// </summary>
		public bool IsCloseTo(Coordinate b) {
			if (b.x == this.x && b.y == this.y) return false;
			return b.x >= (this.x - 1) && b.x <= (this.x + 1) && b.y >= (this.y - 1) && b.y <= (this.y + 1);
		}

		/// <summary>
		/// Manhattan distance: from (1,1) to (4,3) it is 3 + 2 = 5.
		/// </summary>
		public int DistanceTo(Coordinate b) {
			return Mathf.Abs(b.x - this.x) + Mathf.Abs(b.y - this.y);
		}

		public override string ToString ()
		{
			return string.Format("("+x+","+y+")");
		}
	}
	
	/// <summary>
	/// All state for one grid cell: its block model, the floor revealed when it breaks, an optional
	/// lock overlay, pickable and creature objects, and animation timers. position is the sunk
	/// position in contents space; models rise to position + incZ.
	/// </summary>
	public class Block {
		public Coordinate coord;
		public Vector3 position;
		/// <summary>
		/// World position of the block model when it was created; UserClick measures taps against
		/// it.
		/// </summary>
		public Vector3 worldPosition;
		public GameObject model;
		public GameObject floor;
		public GameObject lockObject;
		public GameObject pickable;
		/// <summary>
		/// Added to position when placing the pickable; CreatePickup sets it per prize type.
		/// </summary>
		public Vector3 pickableOffset;
		public bool pickableIs2D;
		/// <summary>
		/// Random per block: seconds after the appearing phase starts before this block begins to
		/// rise, and seconds the rise takes.
		/// </summary>
		public float appearDelay;
		public float appearSpeed;
		public BlockState state;
		public LockState lockState;
		/// <summary>
		/// Seconds since the last LOCKING or UNLOCKING began.
		/// </summary>
		public float lockElapsed;
		public Creature creature;
		public GameObject creatureModel;
		public bool creaturePending = false;
		/// <summary>
		/// Set once the block turns CLICKABLE; Update then blends its colour from grey to white
		/// over fadingInTime.
		/// </summary>
		public bool fadingIn;
		public float fadingElapsed;
		/// <summary>
		/// Seconds since the current timed state began; it is reset to 0 each time such a state is
		/// entered.
		/// </summary>
		public float elapsed;
		public Prize prize;
		/// <summary>
		/// Position of the creature in the board's Creatures list, compared against bossZomonIndex.
		/// </summary>
		public int creatureIndex;
		public bool isBoss = false;

		public override string ToString () {
			if (prize != null) {
				return "Block at (" + coord.x + "," + coord.y + ") with " + prize;
			} else {
				return "Block at (" + coord.x + "," + coord.y + ")";
			}
		}

		/// <summary>
		/// Sets the _Colorize shader colour on the model's own renderer, or on its first child's
		/// renderer when the model has none. Reading Renderer.material gives that renderer its own
		/// material copy, so only this block changes colour.
		/// </summary>
		public void Colorize(Color color) {
			if (model == null) return;
			var r = model.GetComponent<Renderer>();
			if (r == null && model.transform.childCount > 0) 
				r = model.transform.GetChild(0).GetComponent<Renderer>();
			if (r != null)
				r.material.SetColor("_Colorize", color);
		}

		/// <summary>
		/// Same renderer lookup as Colorize, but sets _Color; Update fades it between clear and
		/// white to show or hide the lock.
		/// </summary>
		public void ColorizeLock(Color color) {
			if (lockObject == null) return;
			var r = lockObject.GetComponent<Renderer>();
			if (r == null && lockObject.transform.childCount > 0) 
				r = lockObject.transform.GetChild(0).GetComponent<Renderer>();
			if (r != null)
				r.material.SetColor("_Color", color);
		}
		
		/// <summary>
		/// Replaces the floor material so floors vary from cell to cell.
		/// </summary>
		public void SetFloorMaterial(Material material) {
			if (floor == null) return;
			var r = floor.GetComponent<Renderer>();
			if (r == null && floor.transform.childCount > 0)
				r = floor.transform.GetChild(0).GetComponent<Renderer>();
			if (r != null)
				r.material = material;
		}
	}

	public Canvas canvas;
	public Camera mainCamera;
	public Transform icons;

	[Header("Prefabs")]
	public List<GameObject> blockEarthPrefabs;
	public List<GameObject> blockFirePrefabs;
	public List<GameObject> blockAirPrefabs;
	public List<GameObject> blockWaterPrefabs;
	public List<GameObject> blockDarknessPrefabs;
	public GameObject emptyBlockPrefab;
	public GameObject floorEarthPrefab;
	public GameObject floorFirePrefab;
	public GameObject floorAirPrefab;
	public GameObject floorWaterPrefab;
	public GameObject floorDarknessPrefab;

	[Header("Empty block textures")]
	public Texture emptyBlockEarthTexture;
	public Texture emptyBlockWaterTexture;
	public Texture emptyBlockFireTexture;
	public Texture emptyBlockAirTexture;
	public Texture emptyBlockDarknessTexture;

	[Header("Materials")]
	public List<Material> floorEarthMaterials;
	public List<Material> floorFireMaterials;
	public List<Material> floorAirMaterials;
	public List<Material> floorWaterMaterials;
	public List<Material> floorDarknessMaterials;

	[Header("Contents and metrics")]
	public Transform contents;
	public RectTransform contents2D;
	/// <summary>
	/// Board corner points in contents local space. The grid spacing is derived from them, so they
	/// mark the centres of the corner cells.
	/// </summary>
	public Vector3 topLeftCoordinate;
	public Vector3 topRightCoordinate;
	public Vector3 bottomLeftCoordinate;
	public Color greyBlockColor = Color.grey;
	/// <summary>
	/// blockHeight scales the board normal into incZ, which is how far a block rises; floorHeight
	/// is the floor's vertical offset from the cell point.
	/// </summary>
	public float blockHeight = 0.5f, floorHeight = -0.01f;
	/// <summary>
	/// Random ranges for each block's appearDelay and appearSpeed. appearSpeedMax also sets the
	/// length of every break, pickup and lock animation.
	/// </summary>
	public float appearDelayMin = 0f;
	public float appearDelayMax = 1f;
	public float appearSpeedMin = 0.5f;
	public float appearSpeedMax = 1f;
	/// <summary>
	/// Seconds to wait before any block starts rising, then seconds into the rise before the board
	/// counter is shown.
	/// </summary>
	public float appearWait = 1f;
	public float appearBoardNumberDelay = 0.25f;
	public float fadingInTime = 0.5f;

	/// <summary>
	/// Per-cell steps in contents space: incX is one column, incY one row, and incZ the rise height
	/// along the board normal. UpdateContents sets them.
	/// </summary>
	private Vector3 incX, incY, incZ;
	private List<Block> currentBlocks = new List<Block>();
	/// <summary>
	/// Stairs cell; its neighbours open when the board has finished appearing.
	/// </summary>
	private Coordinate stairsCoord;
	private Block stairsBlock;
	/// <summary>
	/// openingStairs runs the cover animation in Update; stairsOpen turns true when that animation
	/// ends and gates GetPickableDoor.
	/// </summary>
	private bool openingStairs = false;
	private bool stairsOpen = false;
	private float openingStairsTime;
	/// <summary>
	/// Seconds left during which UpdateGUI holds the coin or object counter still while a pickup
	/// effect plays.
	/// </summary>
	private float coinsAnimationDelay = 0f;
	private float objectsAnimationDelay = 0f;
	/// <summary>
	/// Camera field of view saved by OnEnable and restored by OnDisable.
	/// </summary>
	private float previousCameraFieldOfView;

	[Header("Backgrounds")]
	public Transform backgroundContainer;
	public Transform defaultBackgroundDirectional;
	public Transform defaultBackgroundSpecular;
	
	[Header("GUI components and prefabs")]
	public Text objecsLabel;
	public Text coinsLabel;
	public GameObject runePrefab;
	public GameObject dicePrefab;
	public GameObject itemPrefab;
	public GameObject creaturePrefab;
	public GameObject objectCanvasPrefab;
	/// <summary>
	/// Offset for canvas-based pickables and creature icons, added to the block position.
	/// </summary>
	public Vector3 object2Doffset;
	
	[Header("Objects")]
	public GameObject coinsSack;
	public float coinsSackScale = 0.65f;
	public Vector3 coinsOffset = Vector3.zero;
	public GameObject potion;
	public float potionScale = 0.65f;
	public Vector3 potionOffset = Vector3.zero;
	public GameObject stairs;
	public float stairsScale = 2.0f;
	public Vector3 stairsOffset = Vector3.zero;
	public GameObject chest;
	public GameObject lockPrefab;
	public float chestScale = 0.65f;
	public Vector3 chestOffset = Vector3.zero;
	public GameObject key;
	public float keyScale = 0.65f;
	public Vector3 keyOffset = Vector3.zero;
	public GameObject vessel;
	public GameObject brokenVessel;
	public float vesselScale = 0.65f;
	public Vector3 vesselOffset = Vector3.zero;
	public GameObject corpse;
	public float corpseScale = 1f;
	public Vector3 corpseOffset = Vector3.zero;
	
	[Header("FX")]
	public GameObject tapFX;
	public GameObject explosionFX;
	public GameObject coinsFX;
	public GameObject palCoinsFX;
	public GameObject objectFX;
	public GameObject bossFX;
	public GameObject boardNumber;
	public GameObject doorFX;
	public GameObject potionFX;
	public GameObject corpseFX;
	public GameObject vesselFX;
	
	public Transform bag;
	/// <summary>
	/// Height of the first rise and total seconds of the PICKABLE_GOING_TO_BAG flight.
	/// </summary>
	public float bagAnimationHeight = 3f, bagAnimationTime = 1f;
	
	/// <summary>
	/// Particle tint for dice pickups, indexed by the dice type's integer value.
	/// </summary>
	private Color[] diceColors = new Color[] {
		new Color(0.972549f, 0.2901961f, 0.15686275f), //#F84A28
		new Color(0.4117647f, 0.7882353f, 0.84313726f), //#69C9D7
		new Color(0.1254902f, 0.3254902f, 0.4f), //#205366
		new Color(0.54901963f, 0.75686276f, 0.2f), //#8CC133
		new Color(0.44313726f, 0.38039216f, 0.57254905f), //#716192
		new Color(0.4392157f, 0.4392157f, 0.4392157f), //#707070
		new Color(1f, 1f, 1f), //#FFFFFF
	};
	/// <summary>
	/// Particle tint for rune pickups, indexed by the rune type's integer value.
	/// </summary>
	private Color[] runeColors = new Color[] {
		new Color(0.1254902f, 0.3254902f, 0.4f), //#205366
		new Color(0.4117647f, 0.7882353f, 0.84313726f), //#69C9D7
		new Color(0.972549f, 0.2901961f, 0.15686275f), //#F84A28
		new Color(0.54901963f, 0.75686276f, 0.2f), //#8CC133
		new Color(0.44313726f, 0.38039216f, 0.57254905f), //#716192
	};
	/// <summary>
	/// Tap effect tint, indexed by the integer value of the dungeon's firstType.
	/// </summary>
	private Color[] tapFXColors = new Color[] {
		Color.black,
		new Color(58/255f, 234/255f, 1), //#3AEAFF
		new Color(248/255f, 211/255f, 49/255f), // #F8D331
		new Color(112/255f, 133/255f, 136/255f), // #708588
		new Color(1, 1, 205/255f), // #FFFFCD
		new Color(187/255f, 130/255f, 149/255f), // #bb8295
	};

	/// <summary>
	/// APPEARING while blocks rise, IN_GAME once taps are accepted.
	/// </summary>
	private State state;
	/// <summary>
	/// appearWaited counts up to appearWait; after that, appearElapsed drives each block's rise.
	/// </summary>
	private float appearElapsed = 0;
	private float appearWaited = 0;

	/// <summary>
	/// Icon objects created by UpdateZomonIcon, kept so ClearZomonIcons can destroy them before a
	/// rebuild.
	/// </summary>
	private List<GameObject> iconsContent = new List<GameObject>();
	
	/// <summary>
	/// Deferred switch of a slot's Health FX: after remainingTime seconds the effect is shown or
	/// hidden according to enable.
	/// </summary>
	private class SlotHealthTrigger {
		public float remainingTime;
		public int slotIndex;
		public bool enable;
	}
	private List<SlotHealthTrigger> pendingSlotAnimations = new List<SlotHealthTrigger>();
	/// <summary>
	/// Gap in seconds between successive slots' health effects.
	/// </summary>
	public float slotHealthFXDelay = 0.5f;

	/// <summary>
	/// Replaces the background with the prefab for the dungeon's firstType from the boards bundle.
	/// Destroy only takes effect at the end of the frame, so the index loop still visits every
	/// child. An unknown type logs an error and leaves the container empty.
	/// </summary>
	private void LoadBackground() {
		// Remove all possible children of backgroundContainer
		for (int i = 0; i < backgroundContainer.childCount; i++) {
			Destroy(backgroundContainer.GetChild(i).gameObject);
		}

		GameObject background;

		switch(Dungeon.Info.firstType) {
			case DungeonInfo.Type.FIRE:
				background = AssetManager.GetAssetFromBundle<GameObject>("boards", "Fire");
				break;
			case DungeonInfo.Type.EARTH:
				background = AssetManager.GetAssetFromBundle<GameObject>("boards", "Earth");
				break;
			case DungeonInfo.Type.AIR:
				background= AssetManager.GetAssetFromBundle<GameObject>("boards", "Air");
				break;
			case DungeonInfo.Type.WATER:
				background= AssetManager.GetAssetFromBundle<GameObject>("boards", "Water");
				break;
			case DungeonInfo.Type.DARKNESS:
				background = AssetManager.GetAssetFromBundle<GameObject>("boards", "Darkness");
				break;
			default:
				Debug.LogError("Dungeon type " + Dungeon.Info.firstType + " has no background!");
				return;
		}

		// The bundle asset is instantiated rather than used directly; parenting with
		// worldPositionStays false keeps the prefab's local layout under the container.
		background = Instantiate(background) as GameObject;
		background.transform.SetParent(backgroundContainer, false);

		// Light references missing from the background prefab are filled with the board's
		// defaults.
		var sc = background.GetComponent<ZomonShaderController>();
		if (sc != null) {
			if (sc.directional == null)
				sc.directional = defaultBackgroundDirectional;
			if (sc.specular == null)
				sc.specular = defaultBackgroundSpecular;
		}

		background.SetActive(true);
	}
	
	/// <summary>
	/// Clears the background, then asks Unity to release assets that nothing references any more.
	/// </summary>
	public void UnloadBackground() {
		// Remove all possible children of backgroundContainer
		for (int i = 0; i < backgroundContainer.childCount; i++) {
			Destroy(backgroundContainer.GetChild(i).gameObject);
		}

		Resources.UnloadUnusedAssets();
	}

	/// <summary>
	/// Picks a block model for the dungeon's firstType through the list's Random extension; an
	/// unknown type logs an error and falls back to the earth set.
	/// </summary>
	GameObject GetRandomBlockPrefab() {
		switch(Dungeon.Info.firstType) {
			case DungeonInfo.Type.AIR:
				return blockAirPrefabs.Random();
			case DungeonInfo.Type.WATER:
				return blockWaterPrefabs.Random();
			case DungeonInfo.Type.EARTH:
				return blockEarthPrefabs.Random();
			case DungeonInfo.Type.FIRE:
				return blockFirePrefabs.Random();
			case DungeonInfo.Type.DARKNESS:
				return blockDarknessPrefabs.Random();
			default:
				Debug.LogError("Dungeon info contains a wrong firstType (" + Dungeon.Info.firstType + ")");
				return blockEarthPrefabs.Random();
		}
	}
	/// <summary>
	/// Floor prefab for the dungeon's firstType, with the same earth fallback.
	/// </summary>
	GameObject GetFloorPrefab() {
		switch(Dungeon.Info.firstType) {
		case DungeonInfo.Type.AIR:
			return floorAirPrefab;
		case DungeonInfo.Type.WATER:
			return floorWaterPrefab;
		case DungeonInfo.Type.EARTH:
			return floorEarthPrefab;
		case DungeonInfo.Type.FIRE:
			return floorFirePrefab;
		case DungeonInfo.Type.DARKNESS:
			return floorDarknessPrefab;
		default:
			Debug.LogError("Dungeon info contains a wrong firstType (" + Dungeon.Info.firstType + ")");
			return floorEarthPrefab;
		}
	}

	/// <summary>
	/// Floor material for the dungeon's firstType, with the same earth fallback.
	/// </summary>
	Material GetRandomFloorMaterial() {
		switch(Dungeon.Info.firstType) {
		case DungeonInfo.Type.AIR:
			return floorAirMaterials.Random();
		case DungeonInfo.Type.WATER:
			return floorWaterMaterials.Random();
		case DungeonInfo.Type.EARTH:
			return floorEarthMaterials.Random();
		case DungeonInfo.Type.FIRE:
			return floorFireMaterials.Random();
		case DungeonInfo.Type.DARKNESS:
			return floorDarknessMaterials.Random();
		default:
			Debug.LogError("Dungeon info contains a wrong firstType (" + Dungeon.Info.firstType + ")");
			return floorEarthMaterials.Random();
		}
	}

	/// <summary>
	/// Moves every neighbour of point that is still in candidates into set. The skips leave only
	/// the four orthogonal neighbours, and in the tutorial only the left one (x-1), so the layout
	/// grows as a row to the left. GenerateLayout passes its frontier as set and the unused cells
	/// as candidates, so each cell joins the frontier at most once.
	/// </summary>
	static void MoveAnyTouchingToSet(HashSet<Coordinate> set, HashSet<Coordinate> candidates, Coordinate point) {
		for (int ix = -1; ix <= 1; ix++) {
			for (int iy = -1; iy <= 1; iy++) {
				if (ix == 0 && iy == 0) continue;
				if (ix == -1 && iy != 0) continue; // No vertical displacement for X-1
				if (ix == 1 && iy != 0) continue; // No vertical displacement for X+1
				if (Tutorial.Active && (ix != -1 || iy != 0))
					continue;
				var p = new Coordinate(point.x + ix, point.y + iy);
				if (!candidates.Contains(p)) continue;
				candidates.Remove(p);
				set.Add(p);
			}
		}
	}

	/// <summary>
	/// Counts the eight surrounding cells that are in set; used to score the stairs choice.
	/// </summary>
	static int AdjacentBlockCount(Coordinate point, HashSet<Coordinate> set) {
		int count = 0;
		for (int ix = -1; ix <= 1; ix++) {
			for (int iy = -1; iy <= 1; iy++) {
				if (ix == 0 && iy == 0) continue;
				if (set.Contains(new Coordinate(point.x + ix, point.y + iy)))
					count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Counts the eight surrounding blocks that already hold a prize. Prizes are assigned one at a
	/// time, so later picks see the earlier ones.
	/// </summary>
	int AdjacentPrizeCount(Coordinate point, Dictionary<Coordinate, Block> blocks) {
		int count = 0;
		for (int ix = -1; ix <= 1; ix++) {
			for (int iy = -1; iy <= 1; iy++) {
				if (ix == 0 && iy == 0)
					continue;
				Block block;
				if (blocks.TryGetValue(new Coordinate(point.x + ix, point.y + iy), out block) && block.prize != null)
					count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Grows a random 4-connected region of at most blocks cells. From a start cell it keeps a
	/// frontier of unused orthogonal neighbours, moves a random frontier cell into the result and
	/// adds that cell's neighbours to the frontier. It stops at blocks cells or when the frontier
	/// is empty: asking for more cells than the grid holds returns the whole grid, and asking for 0
	/// or 1 still returns the start cell.
	/// </summary>
	HashSet<Coordinate> GenerateLayout(int blocks) {
		var allSet = new HashSet<Coordinate>();
		var candidates = new HashSet<Coordinate>();
		var set = new HashSet<Coordinate>();

		// Populate all set
		for (int x = 0; x < Board.COLUMNS; x++)
			for (int y = 0; y < Board.ROWS; y++)
				allSet.Add(new Coordinate(x, y));

		// Start by choosing an initial point
		var start = new Coordinate(UnityEngine.Random.Range(0, Board.COLUMNS), UnityEngine.Random.Range(0, Board.ROWS));

		// Tutorial start is the last column, middle row; with left-only growth and 3 blocks, the
		// layout is that cell and the two to its left.
		if (Tutorial.Active)
			start = new Coordinate(Board.COLUMNS-1, Board.ROWS / 2);

		set.Add(start);
		allSet.Remove(start);
		MoveAnyTouchingToSet(candidates, allSet, start);

		while (set.Count < blocks && candidates.Count > 0) {
			// HashSet has no indexer, so the random index is counted down while enumerating. The
			// set is changed only right before the break, which ends the enumeration.
			var candidate = UnityEngine.Random.Range(0, candidates.Count);
			foreach (Coordinate coord in candidates) {
				if (candidate == 0) {
					candidates.Remove(coord);
					MoveAnyTouchingToSet(candidates, allSet, coord);
					set.Add(coord);
					break;
				} else {
					candidate--;
				}
			}
		}

		return set;
	}

	/// <summary>
	/// Without a Zomon instance the board switches itself off, and OnDisable returns early for the
	/// same reason.
	/// </summary>
	public void OnEnable() {
		if (Zomon.Instance == null) {
			gameObject.SetActive(false);
			return;
		}
		SetupGUI();
		LoadBackground();
		Shader.SetGlobalVector("_RimPosition", new Vector4(1, 1, 0, 0));
		// UserClick sets battleActive when a battle starts. Coming back from that battle keeps the
		// existing board instead of generating a new one, and clears the flag.
		if (!Dungeon.Info.battleActive) {
			UpdateContents();
		} else {
			Dungeon.Info.battleActive = false;
		}
		Debug.Log("Changing camera position to board mode");
		// The field of view is stored before it is overridden so OnDisable can restore it; shake
		// is switched off while the fixed board pose is applied.
		previousCameraFieldOfView = mainCamera.fieldOfView;
		mainCamera.GetComponent<CameraShake>().enabled = false;
		mainCamera.fieldOfView = 20;
		mainCamera.transform.localPosition = new Vector3(0f, -18.61f, 89.69f);
		mainCamera.transform.localEulerAngles = new Vector3(27.253f, 0, 0);
	}

	public void OnDisable()
	{
		if (Zomon.Instance == null)
			return;
		// The rim light goes back to its non-board direction. While the battle scene is active the
		// camera is left alone, so only leaving for somewhere other than a battle restores the
		// normal pose.
		Shader.SetGlobalVector("_RimPosition", new Vector4(-1, 1, 0, 0));
		if (mainCamera != null && !Zomon.BattleScene.gameObject.activeSelf) {
			Debug.Log("Changing camera position to normal state");
			mainCamera.GetComponent<CameraShake>().enabled = false;
			mainCamera.fieldOfView = previousCameraFieldOfView;
			mainCamera.transform.localPosition = new Vector3(0.0f, 1.05f, -8.75f);
			mainCamera.transform.localEulerAngles = new Vector3(13f, 0, 0);
		}

		UnloadBackground();
	}

	/// <summary>
	/// Rebuilds all five team slot icons, snaps the counters and bars to current values, and drops
	/// pending health effects. team.Creatures is read at indices 0 to 4, so it needs at least five
	/// entries.
	/// </summary>
	public void SetupGUI () {
		var team = Dungeon.Info.playerTeam;
		if (team == null) {
			// This could only happen if generating the dungeon failed
			return;
		}
		ClearZomonIcons();
		for (int i = 0; i < 5; i++) {
			UpdateZomonIcon(i, team.Creatures[i]);
		}
		UpdateGUI(true);
		
		pendingSlotAnimations = new List<SlotHealthTrigger>();
	}

	/// <summary>
	/// Maps a grid cell to a position in contents2D local space. The three corner points are
	/// projected to the screen, the cell is interpolated between them, and the result becomes an
	/// offset from the screen centre scaled to the rect; a cell drawn at three quarters of the
	/// screen width on a rect 800 wide gives x = 0.25 × 800 = 200.
	/// </summary>
	Vector2 GetPosition2D(Coordinate coord) {
		var p0 = contents.localToWorldMatrix.MultiplyPoint(topLeftCoordinate);
		var p1 = contents.localToWorldMatrix.MultiplyPoint(topRightCoordinate);
		var p2 = contents.localToWorldMatrix.MultiplyPoint(bottomLeftCoordinate);
		var a0 = mainCamera.WorldToScreenPoint(p0);
		var a1 = mainCamera.WorldToScreenPoint(p1);
		var a2 = mainCamera.WorldToScreenPoint(p2);
		var incX = (a1 - a0) / (Board.COLUMNS - 1);
		var incY = (a2 - a0) / (Board.ROWS - 1);
		var screenPosition = a0 + incX * coord.x + incY * coord.y;
		float pxn = screenPosition.x / mainCamera.pixelWidth - 0.5f;
		float pyn = screenPosition.y / mainCamera.pixelHeight - 0.5f;
		float w = contents2D.rect.width;
		float h = contents2D.rect.height;
		var p = new Vector2(w * pxn, h * pyn);
		return p;
	}

	/// <summary>
	/// Returns the allowed block farthest from the stairs in orthogonal steps that has neither a
	/// prize nor a creature, or null if there is none. Distances start at 65 everywhere and 1 on
	/// the stairs, and each pass lowers a cell to one more than a lower neighbour. Every grid cell
	/// is in currentBlocks, including those outside the layout, so the result equals Manhattan
	/// distance plus 1: with the stairs at (2,2), (3,2) gets 2 and (4,3) gets 4.
	/// </summary>
	Block GetBestBlockForBoss(IEnumerable<Block> allowedBlocks) {
		var distances = new Dictionary<Coordinate, float>();
		var coordToBlocks = new Dictionary<Coordinate, Block>();
		var allCoords = new List<Coordinate>();

		foreach (var block in currentBlocks) {
			allCoords.Add(block.coord);
			distances[block.coord] = 65;
			coordToBlocks[block.coord] = block;
		}

		distances[stairsBlock.coord] = 1;

		int blockCount = 0;
		int theresMovement;
		// At most 64 passes; a pass that records no update ends the loop early.
		while (blockCount++ < 64) {
			theresMovement = 0;
			// Writes go to a copy, and each check compares against the copy, so a value is only
			// ever replaced by one that is no larger.
			var currentState = new Dictionary<Coordinate, float>(distances);
			foreach (var coordDist in distances) {
				// Never 0 here, since the lowest value is the stairs' 1, so every cell takes part.
				if (coordDist.Value != 0) {
					// Calculate distance to adjacent squares.
					var left = new Coordinate(coordDist.Key.x - 1, coordDist.Key.y);
					var right = new Coordinate(coordDist.Key.x + 1, coordDist.Key.y);
					var down = new Coordinate(coordDist.Key.x, coordDist.Key.y - 1);
					var up = new Coordinate(coordDist.Key.x, coordDist.Key.y + 1);
					if (distances.ContainsKey(left) && currentState[left] > coordDist.Value) {
						currentState[left] = coordDist.Value + 1;
						theresMovement++;
					}
					if (distances.ContainsKey(right) && currentState[right] > coordDist.Value) {
						currentState[right] = coordDist.Value + 1;
						theresMovement++;
					}
					if (distances.ContainsKey(down) && currentState[down] > coordDist.Value) {
						currentState[down] = coordDist.Value + 1;
						theresMovement++;
					}
					if (distances.ContainsKey(up) && currentState[up] > coordDist.Value) {
						currentState[up] = coordDist.Value + 1;
						theresMovement++;
					}
				}
			}
			distances = currentState;
			if (theresMovement == 0)
				break;
		}

		var distantBlocks = new List<Coordinate>();
		foreach (var block in allowedBlocks) {
			distantBlocks.Add(block.coord);
		}
		// Sorts by descending distance. The float difference is cast to int, which is exact
		// because all distances are whole numbers.
		distantBlocks.Sort((a, b) => (int)(distances[b] - distances[a]));
		// The first free block in that order wins; callers fall back to a random spare on null.
		foreach (var coord in distantBlocks) {
			var block = coordToBlocks[coord];
			if (block.prize == null && block.creature == null) {
				return block;
			}
		}

		Debug.LogError("No space left for boss in dungeon " + Dungeon.Info.name + " board " + Dungeon.Info.currentBoard);
		return null;
	}

	/// <summary>
	/// Called every frame from Update and once with firstTime from SetupGUI. The object counter
	/// counts collected prizes other than soft coins. While coinsAnimationDelay or
	/// objectsAnimationDelay is positive, the matching counter holds its shown value and the delay
	/// counts down, so the number changes after the pickup effect.
	/// </summary>
	public void UpdateGUI (bool firstTime = false) {
		float desiredCoins = Dungeon.Info.collectedCoins;
		float desiredObjects = 0;
		for (int i = 0; i < Dungeon.Info.collectedPrizes.Count; i++) {
			if (Dungeon.Info.collectedPrizes[i].type != Prize.Type.SOFT_COINS) {
				desiredObjects++;
			}
		}
		if (coinsAnimationDelay > 0) {
			desiredCoins = coinsShown;
		}
		if (objectsAnimationDelay > 0) {
			desiredObjects = objectsShown;
			objectsAnimationDelay -= Time.deltaTime;
		} else {
			objectsShown = desiredObjects;
		}
		if (coinsAnimationDelay > 0) {
			coinsAnimationDelay -= Time.deltaTime;
		}
		// firstTime snaps both counters with no animation. Otherwise a coin change starts a
		// one-second count once no animation is running and the delay has ended.
		if (firstTime) {
			animatingGUI = false;
			coinsShown = desiredCoins;
			objectsShown = desiredObjects;
		} else if (!animatingGUI && desiredCoins != coinsShown && coinsAnimationDelay <= 0) {
			// Start new animation
			animatingGUI = true;
			GUIelapsed = 0;
		}
		// coinsShown stays the start value during the animation and desiredCoins is the target, so
		// the number moves linearly: from 100 to 300, it shows 200 at 0.5 s. After more than one
		// second, coinsShown takes the target.
		if (animatingGUI) {
			GUIelapsed += Time.deltaTime;
			float t = Mathf.Clamp(GUIelapsed, 0, 1);
			desiredCoins = Mathf.Lerp(coinsShown, desiredCoins, t);
			if (GUIelapsed > 1.0f) {
				animatingGUI = false;
				coinsShown = desiredCoins;
			}
		}
		// n0 formats with group separators and no decimals.
		objecsLabel.text = string.Format("{0:n0}", desiredObjects);
		coinsLabel.text = string.Format("{0:n0}", desiredCoins);

		// Bars are scaled on x to current/max: health 30 of 120 gives 0.25. A max of 0 is treated
		// as 1 to avoid dividing by zero, and empty slots get zero-width bars.
		for (int i = 0; i < 5; i++) {
			var lifeBar = icons.Find("slot" + i + "/life/bar");
			var skillBar = icons.Find("slot" + i + "/skill/bar");
			// Update life bars
			if (Dungeon.Info.playerTeam[i] == null) {
				lifeBar.localScale = new Vector3(0, 1, 1);
				skillBar.localScale = new Vector3(0, 1, 1);
			} else {
				float currentHealth = Dungeon.Info.playerTeam[i].currentHealth;
				float maxHealth = Dungeon.Info.playerTeam[i].maxHealth;
				if (maxHealth == 0)
					maxHealth = 1;
				lifeBar.localScale = new Vector3(Mathf.Clamp01(currentHealth / maxHealth), 1, 1);

				float currentSkill = Dungeon.Info.playerTeam[i].skillBar;
				float maxSkill = Dungeon.Info.playerTeam[i].maxSkillBar;
				if (maxSkill == 0)
					maxSkill = 1;
				skillBar.localScale = new Vector3(Mathf.Clamp01(currentSkill / maxSkill), 1, 1);
			}
		}
	}

	/// <summary>
	/// Destroys every icon object from the last rebuild and empties the list so none is destroyed
	/// twice.
	/// </summary>
	void ClearZomonIcons() {
		foreach (var obj in iconsContent) {
			Destroy(obj);
		}
		iconsContent.Clear();
	}

	/// <summary>
	/// Fills team slot slotIndex. An empty slot gets the empty icon and texture and shows the empty
	/// bar frames instead of the filled ones.
	/// </summary>
	void UpdateZomonIcon(int slotIndex, BattleTeam.CreatureStats stats) {
		var slot = icons.Find("slot"+slotIndex);
		var zomonImage = slot.Find("image");
		slot.gameObject.SetActive(true);
		if (stats == null) {
			// Put empty icon
			var emptyIcon = Instantiate(Resources.Load("board/player_empty")) as GameObject;
			emptyIcon.transform.SetParent(slot, false);
			iconsContent.Add(emptyIcon);
			var tex = AssetManager.GetAssetFromBundle<Texture>("zomons/pack-0", "empty");
			zomonImage.GetComponent<Renderer>().material.mainTexture = tex;
			slot.Find("life/player_life_air").gameObject.SetActive(false);
			slot.Find("skill/player_life_air").gameObject.SetActive(false);
			slot.Find("life/player_life_empty").gameObject.SetActive(true);
			slot.Find("skill/player_life_empty").gameObject.SetActive(true);
		} else {
			// Icons are loaded from Resources by the lowercased type name, so type FIRE loads
			// board/player_fire. A creature with two types gets the first type's _sup half and the
			// second type's _inf half.
			var firstType = stats.creature.firstType.ToString().ToLower();
			var secondType = stats.creature.secondType.ToString().ToLower();
			if (stats.creature.secondType != Creature.Type.NONE) {
				var supFire = Instantiate(Resources.Load("board/player_" + firstType + "_sup")) as GameObject;
				supFire.transform.SetParent(slot, false);
				iconsContent.Add(supFire);
				var infGround = Instantiate(Resources.Load("board/player_" + secondType + "_inf")) as GameObject;
				infGround.transform.SetParent(slot, false);
				iconsContent.Add(infGround);
			} else {
				var icon = Instantiate(Resources.Load("board/player_" + firstType)) as GameObject;
				icon.transform.SetParent(slot, false);
				iconsContent.Add(icon);
			}
			var tex = AssetManager.GetAssetFromBundle<Texture>(stats.creature.bundle, stats.creature.icon);
			zomonImage.GetComponent<Renderer>().material.mainTexture = tex;
			slot.Find("life/player_life_air").gameObject.SetActive(true);
			slot.Find("skill/player_life_air").gameObject.SetActive(true);
			slot.Find("life/player_life_empty").gameObject.SetActive(false);
			slot.Find("skill/player_life_empty").gameObject.SetActive(false);
			// The dead marker shows only when health is exactly 0.
			slot.Find("dead").gameObject.SetActive(stats.currentHealth == 0);
		}
	}

	/// <summary>
	/// Counts down each pending trigger and applies it once its time drops below 0. Fired rows are
	/// removed after the loop, because removing from a list inside its foreach would throw.
	/// </summary>
	void UpdateZomonIconAnimations() {
		bool update = false;
		foreach (var row in pendingSlotAnimations) {
			row.remainingTime -= Time.deltaTime;
			if (row.remainingTime < 0) {
				var effect = icons.Find("slot"+row.slotIndex+"/Health FX");
				effect.gameObject.SetActive(row.enable);
				update = true;
			}
		}
		if (update) {
			pendingSlotAnimations.RemoveAll(n => n.remainingTime < 0);
		}
	}

	/// <summary>
	/// Queues a health effect for each occupied slot: on at baseDelay plus slotHealthFXDelay per
	/// earlier occupied slot, and off 2 seconds later. With baseDelay 0.5, a gap of 0.5 and slots 0
	/// and 2 occupied, slot 0 shows from 0.5 to 2.5 s and slot 2 from 1.0 to 3.0 s.
	/// </summary>
	void AddZomonIconHealthAnimations(float baseDelay) {
		// Drops off-triggers from an earlier call; otherwise an older off-trigger could hide a new
		// effect early. New off-triggers are added below.
		pendingSlotAnimations.RemoveAll(n => n.enable == false);
		int tot = 0;
		for (int i = 0; i < 5; i++) {
			if (Dungeon.Info.playerTeam[i] == null)
				continue;
			pendingSlotAnimations.Add(new SlotHealthTrigger() {
				slotIndex = i,
				remainingTime = baseDelay + tot * slotHealthFXDelay,
				enable = true
			});
			pendingSlotAnimations.Add(new SlotHealthTrigger() {
				slotIndex = i,
				remainingTime = baseDelay + tot * slotHealthFXDelay + 2,
				enable = false
			});
			// tot counts only occupied slots, so empty slots leave no gap in the sequence.
			tot++;
		}
	}

	/// <summary>
	/// Builds a new board for Dungeon.Info.currentBoard: destroys the old objects, creates a block
	/// for every grid cell, places the stairs, creatures and prizes on layout cells, and restarts
	/// the appearing phase. With no boards the board stays empty and the state is unchanged.
	/// </summary>
	public void UpdateContents () {
		for (int i = 0; i < contents.childCount; i++) {
			Destroy(contents.GetChild(i).gameObject);
		}
		for (int i = 0; i < contents2D.childCount; i++) {
			Destroy(contents2D.GetChild(i).gameObject);
		}
		currentBlocks.Clear();
		if (Dungeon.Boards.Count == 0) return; // Not ready yet
		// Grid steps come from the corner points; incZ is perpendicular to both steps and scaled
		// by blockHeight.
		incX = (topRightCoordinate - topLeftCoordinate) / (Board.COLUMNS - 1);
		incY = (bottomLeftCoordinate - topLeftCoordinate) / (Board.ROWS - 1);
		incZ = Vector3.Cross(incX, incY) * blockHeight;
		var p = topLeftCoordinate;
		// 25 layout cells outside the tutorial; the tutorial supplies its own count.
		int blocks = 25;

		if (Tutorial.Active)
			blocks = Tutorial.Instance.GetDungeonBlockCount();
		var layout = GenerateLayout(blocks);
		// spares holds layout blocks still free for the stairs, creatures and prizes; each
		// placement removes its block.
		var spares = new List<Block>();
		var blockByCoordinate = new Dictionary<Coordinate, Block>();

		// Column-major walk: p starts at the top-left point, moves one row per y, and is rewound
		// by ROWS rows before the next column, so cell (1,2) sits at topLeft + incX + 2·incY.
		for (int x = 0; x < Board.COLUMNS; x++) {
			for (int y = 0; y < Board.ROWS; y++) {
				var block = new Block();
				block.coord = new Coordinate(x, y);
				// Blocks start sunk by incZ, and the appearing phase raises them to the cell
				// point.
				block.position = p - incZ;

				var point = new Coordinate(x, y);
				// Cells outside the layout get a flat block textured and rim-lit for the dungeon
				// type, state INVALID and no floor. They rise with the board, but nothing makes
				// them clickable.
				if (!layout.Contains(point)) {
					block.state = BlockState.INVALID;
					block.appearSpeed = UnityEngine.Random.Range(appearSpeedMin, appearSpeedMax);
					block.appearDelay = UnityEngine.Random.Range(appearDelayMin, appearDelayMax);
					var model = Instantiate(emptyBlockPrefab);
					switch (Dungeon.Info.firstType) {
					case DungeonInfo.Type.WATER:
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.mainTexture = emptyBlockWaterTexture;
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.SetFloat("_RimPower", 1.0f);
						break;
					case DungeonInfo.Type.AIR:
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.mainTexture = emptyBlockAirTexture;
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.SetFloat("_RimPower", 1.8f);
						break;
					case DungeonInfo.Type.FIRE:
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.mainTexture = emptyBlockFireTexture;
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.SetFloat("_RimPower", 1.0f);
						break;
					case DungeonInfo.Type.EARTH:
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.mainTexture = emptyBlockEarthTexture;
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.SetFloat("_RimPower", 1.7f);
						break;
					case DungeonInfo.Type.DARKNESS:
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.mainTexture = emptyBlockDarknessTexture;
						model.GetComponentsInChildren<MeshRenderer>(true)[0].material.SetFloat("_RimPower", 2.9f);
						break;
					}
					var t = model.transform;
					t.SetParent(contents, false);
					t.localPosition = p - incZ;
					block.model = model;
					block.worldPosition = block.model.transform.position;
				} else {
					block.appearSpeed = UnityEngine.Random.Range(appearSpeedMin, appearSpeedMax);
					block.appearDelay = UnityEngine.Random.Range(appearDelayMin, appearDelayMax);
					block.state = BlockState.OUT_OF_RANGE;
					var prefab = GetRandomBlockPrefab();
					var model = Instantiate(prefab);
					var t = model.transform;
					t.SetParent(contents, false);
					t.localPosition = p - incZ;
					t.localEulerAngles = new Vector3(0, UnityEngine.Random.Range(0, 4) * 90, 0);
					block.model = model;
					block.worldPosition = block.model.transform.position;
					block.Colorize(greyBlockColor);

					var floor = Instantiate(GetFloorPrefab());
					t = floor.transform;
					t.SetParent(contents, false);
					t.localPosition = p + new Vector3(0f, floorHeight, 0f);
					t.localEulerAngles = new Vector3(0, UnityEngine.Random.Range(0, 4) * 90, 0);
					floor.SetActive(false);
					block.floor = floor;
					block.SetFloorMaterial(GetRandomFloorMaterial());

					spares.Add(block);
				}

				blockByCoordinate[block.coord] = block;
				currentBlocks.Add(block);
				p += incY;
			}
			p -= Board.ROWS * incY;
			p += incX;
		}

		// Choose a block for the stairs. The more blocks that surround it, the better.
		stairsBlock = spares.Random(
			b => 1 + 4 * AdjacentBlockCount(b.coord, layout)
		);
		// but on the tutorial it is the block with the highest column
		if (Tutorial.Active) {
			// The tutorial takes the first spare in the highest column. The comparison is strict,
			// so ties keep the earlier block, and if every spare is in column 0 the weighted pick
			// stays.
			var maxColumn = 0;
			spares.ForEach(b => {
				if (maxColumn < b.coord.x) {
					maxColumn = b.coord.x;
					stairsBlock = b;
				}
			});
		}
		// Outside the tutorial the pick was scored 1 + 4 × layout neighbours, so 3 neighbours
		// score 13. The block model is swapped for the stairs model at the sunk position; as OUT
		// it cannot be broken, and removing it from spares keeps creatures and prizes off it.
		Destroy(stairsBlock.model.gameObject);
		stairsBlock.model = Instantiate(stairs) as GameObject;
		stairsBlock.model.transform.SetParent(contents, false);
		stairsBlock.model.transform.localScale = new Vector3(stairsScale, stairsScale, stairsScale);
		stairsBlock.model.transform.localPosition = stairsBlock.position;
		stairsBlock.state = BlockState.OUT;
		stairsCoord = stairsBlock.coord;
		spares.Remove(stairsBlock);
		// The new board's stairs start closed.
		openingStairs = false;
		stairsOpen = false;
		
		// Put monsters and prizes into map
		var board = Dungeon.Boards[Dungeon.Info.currentBoard];
		// ci counts creatures in list order and is matched against bossZomonIndex.
		int ci = 0;
		foreach (var monster in board.Creatures) {
			if (spares.Count == 0) {
				Debug.LogError("No space left for zomons in dungeon " + Dungeon.Info.name + " board " + Dungeon.Info.currentBoard);
				break;
			}
			Block zomonBlock = null;
			// The boss, and in the tutorial every creature, goes to the free spare farthest from
			// the stairs; other creatures take a random spare.
			if (ci == board.bossZomonIndex || Tutorial.Active) {
				zomonBlock = GetBestBlockForBoss(spares);
			}
			if (zomonBlock == null) {
				zomonBlock = spares.Random();
			}
			zomonBlock.isBoss = ci == board.bossZomonIndex;
			zomonBlock.creatureIndex = ci;

			Debug.Log("Added "+monster.name+" at "+zomonBlock.coord);
			zomonBlock.creature = monster;
			// Load blocks and rewards for every zomon
			zomonBlock.creatureModel = Instantiate(objectCanvasPrefab) as GameObject;
			zomonBlock.creatureModel.transform.SetParent(contents, false);
			zomonBlock.creatureModel.transform.localPosition = zomonBlock.position + incZ + object2Doffset;
			var iconObject = Instantiate(creaturePrefab) as GameObject;
			iconObject.transform.SetParent(zomonBlock.creatureModel.transform, false);
			iconObject.transform.localPosition = Vector3.zero;
			CreatureIconBuilder.Update(iconObject, monster);
			if (zomonBlock.isBoss) {
				var fx = Instantiate(bossFX) as GameObject;
				fx.transform.SetParent(zomonBlock.creatureModel.transform, false);
				fx.transform.localScale = new Vector3(500, 500, 500);
				fx.gameObject.SetActive(true);
			}

			spares.Remove(zomonBlock);
			ci++;
		}

		// Prizes go to the remaining spares; if these run out, the rest are skipped with an error.
		foreach (var prize in board.Prizes) {
			if (spares.Count == 0) {
				Debug.LogError("No space left for prizes in dungeon " + Dungeon.Info.name + " board " + Dungeon.Info.currentBoard);
				break;
			}
			// Score is 64 / (1 + 2 × neighbouring prizes), with integer division, plus 2 × steps
			// to the stairs. No prize nearby and 3 steps away scores 64 + 6 = 70; two prizes
			// nearby and 1 step away scores 12 + 2 = 14.
			var block = spares.Random(
				b => 64 / (1 + 2 * AdjacentPrizeCount(b.coord, blockByCoordinate)) + (2 * b.coord.DistanceTo(stairsBlock.coord))
			);
			// Only the prize is recorded here; its object is created when the block is broken.
			block.prize = prize;
			spares.Remove(block);
		}

		appearElapsed = 0;
		appearWaited = 0;
		state = State.APPEARING;
	}

	public enum State {
		APPEARING, IN_GAME
	}

	/// <summary>
	/// Runs every frame: the counters and slot effects, the stairs cover animation after a key
	/// arrives, then the current phase.
	/// </summary>
	void Update() {
		UpdateGUI();
		UpdateZomonIconAnimations();
		if (openingStairs) {
			// The stairs model needs children with these names.
			var leftCover = stairsBlock.model.transform.Find("item_stairs_cover_left");
			var rightCover = stairsBlock.model.transform.Find("item_stairs_cover_right");
			openingStairsTime += Time.deltaTime;
			// First 0.4 s: the covers brighten through _AddColor with r1 = t / 0.4, so 0.2 s gives
			// 0.5.
			if (openingStairsTime < 0.4f) {
				var r1 = openingStairsTime / 0.4f;
				leftCover.GetComponent<Renderer>().material.SetVector("_AddColor", new Vector4(r1, r1, r1, 0));
				rightCover.GetComponent<Renderer>().material.SetVector("_AddColor", new Vector4(r1, r1, r1, 0));
			}
			// Up to 1.1 s: the covers turn a full 180 degrees in the first second, and r2 = 4r − 3
			// fades them out from 0.75 s, so at 0.875 s alpha is 0.5.
			if (openingStairsTime < 1.1f) {
				var r = Mathf.Clamp01(openingStairsTime);
				var r2 = Mathf.Clamp01(4f * r - 3);
				leftCover.localEulerAngles = new Vector3(0, 0, 180 * r);
				rightCover.localEulerAngles = new Vector3(0, 0, -180 * r);
				leftCover.GetComponent<MeshRenderer>().material.SetColor("_Colorize", new Color(1,1,1, 1 - r2));
				rightCover.GetComponent<MeshRenderer>().material.SetColor("_Colorize", new Color(1,1,1, 1 - r2));
			}
			// After 1.1 s the door counts as open for GetPickableDoor; UserClick already accepts
			// the stairs once the key is picked.
			if (openingStairsTime > 1.1f) {
				stairsOpen = true;
			}
		}
		switch(state) {
		case State.APPEARING:
			// Nothing rises until appearWait seconds have passed.
			if (appearWaited < appearWait) {
				appearWaited += Time.deltaTime;
				return;
			}
			// True on exactly one frame, the one whose step crosses appearBoardNumberDelay, so the
			// counter is set once; with board index 0 of 5 it reads 1/5.
			if (appearElapsed < appearBoardNumberDelay && (appearElapsed + Time.deltaTime) >= appearBoardNumberDelay) {
				boardNumber.GetComponentsInChildren<Text>(true)[0].text = string.Format("{0}/{1}", Dungeon.Info.currentBoard + 1, Dungeon.Info.boards);
				boardNumber.SetActive(true);
			}
			appearElapsed += Time.deltaTime;
			int waiting = 0;
			foreach (var block in currentBlocks) {
				if (block.state == BlockState.EMPTY) continue;
				if (block.model == null) continue;
				// Each block rises over appearSpeed seconds after its own appearDelay, eased with
				// SmoothStep; the stairs model rises too.
				if (appearElapsed < block.appearDelay) {
					waiting++;
					continue;
				}
				float delta = appearElapsed - block.appearDelay;
				float ratio = Mathf.Clamp(delta / block.appearSpeed, 0, 1);
				ratio = Mathf.SmoothStep(0, 1, ratio);
				block.model.transform.localPosition = block.position + incZ * ratio;
				if (ratio < 1) {
					waiting++;
				}
			}
			// When every block is fully up, the stairs' orthogonal neighbours become clickable and
			// taps are accepted.
			if (waiting == 0) {
				UnlockBlocksAround(stairsCoord);
				state = State.IN_GAME;
			}
			break;
		case State.IN_GAME:
			// The board number is hidden once its image has become fully transparent.
			if (boardNumber.activeSelf) {
				if (boardNumber.GetComponent<Image>().color.a == 0) {
					boardNumber.SetActive(false);
				}
			}
			// Check blocks state
			foreach (var block in currentBlocks) {
				// Colour blend from grey to white; the clamp holds it at white after fadingInTime.
				if (block.fadingIn && block.model != null) {
					block.fadingElapsed += Time.deltaTime;
					float fade = Mathf.Clamp(block.fadingElapsed / fadingInTime, 0, 1);
					block.Colorize(Color.Lerp(greyBlockColor, Color.white, fade));
				}
				switch (block.state) {
				// Over appearSpeedMax seconds the block sinks while its pickable rises or fades
				// in. At the end the block becomes PICKABLE, MONSTER or OUT, in that order of
				// preference, and opens its orthogonal neighbours.
				case BlockState.BLOCK_DISAPPEARING:
					block.elapsed += Time.deltaTime;
					float ratio = Mathf.Clamp(block.elapsed / appearSpeedMax, 0, 1);
					if (ratio >= 1) {
						if (block.pickable != null) {
							block.state = BlockState.PICKABLE;
						} else if (block.creature != null) {
							Zomon.AudioPlayer.PlayFX("Zomon_appear");
							block.state = BlockState.MONSTER;
							if (block.creatureModel != null) {
								block.creatureModel.SetActive(true);
							}
						} else {
							block.state = BlockState.OUT;
						}
						UnlockBlocksAround(block.coord);
					}
					ratio = Mathf.SmoothStep(1f, 0f, ratio);
					if (block.pickable != null) {
						if (block.pickableIs2D) {
							block.pickable.GetComponent<CanvasGroup>().alpha = 1 - ratio;
						} else {
							block.pickable.transform.localPosition = block.position + incZ * (1 - ratio) + block.pickableOffset;
						}
					}
					// The state changes on the finishing frame, so the model is placed at its end
					// position and destroyed in the same pass.
					if (block.model != null) {
						block.model.transform.localPosition = block.position + incZ * ratio;
						if (block.state != BlockState.BLOCK_DISAPPEARING) {
							Destroy(block.model);
							block.model = null;
						}
					}
					break;
				// The creature icon sinks over appearSpeedMax seconds while any loot from
				// BattleWon rises or fades in. At the end the block becomes PICKABLE if loot
				// exists, else OUT.
				case BlockState.MONSTER_DISAPPEARING:
					block.elapsed += Time.deltaTime;
					float ratio2 = Mathf.Clamp(block.elapsed / appearSpeedMax, 0, 1);
					if (ratio2 >= 1) {
						block.state = (block.pickable != null) ? BlockState.PICKABLE : BlockState.OUT;
						Destroy(block.creatureModel);
						block.creatureModel = null;
					}
					ratio2 = Mathf.SmoothStep(1f, 0f, ratio2);
					if (block.creatureModel != null) {
						block.creatureModel.transform.localPosition = block.position + incZ * ratio2;
					}
					if (block.pickable != null) {
						if (block.pickableIs2D) {
							block.pickable.GetComponentInChildren<CanvasGroup>().alpha = 1 - ratio2;
						} else {
							block.pickable.transform.localPosition = block.position + incZ * (1 - ratio2) + block.pickableOffset;
						}
					}
					break;
				// Entered from ItemOpened only when block.pickable is set; the pickable rises the
				// same way and the state ends PICKABLE.
				case BlockState.PICKABLE_APPEARING:
					block.elapsed += Time.deltaTime;
					float ratio3 = Mathf.Clamp(block.elapsed / appearSpeedMax, 0, 1);
					if (ratio3 >= 1) {
						block.state = BlockState.PICKABLE;
					}
					ratio3 = Mathf.SmoothStep(1f, 0f, ratio3);
					if (block.pickableIs2D) {
						block.pickable.GetComponentInChildren<CanvasGroup>().alpha = 1 - ratio3;
					} else {
						block.pickable.transform.localPosition = block.position + incZ * (1 - ratio3) + block.pickableOffset;
					}
					break;
				// Reverse of the rise: the pickable sinks or fades out and is destroyed at the
				// end.
				case BlockState.PICKABLE_DISAPPEARING:
					block.elapsed += Time.deltaTime;
					float ratio4 = Mathf.Clamp(block.elapsed / appearSpeedMax, 0, 1);
					if (ratio4 >= 1) {
						block.state = BlockState.OUT;
						Destroy(block.pickable);
						block.pickable = null;
					} else {
						ratio4 = Mathf.SmoothStep(1f, 0f, ratio4);
						if (block.pickableIs2D) {
							block.pickable.GetComponentInChildren<CanvasGroup>().alpha = ratio4;
						} else {
							block.pickable.transform.localPosition = block.position + incZ * ratio4 + block.pickableOffset;
						}
					}
					break;
				// The flight has two parts. During the first 20 percent of bagAnimationTime the
				// pickable rises bagAnimationHeight in a straight line, then it eases to the
				// target. With a 1 s flight, 0.1 s is halfway up and 0.6 s is the eased midpoint,
				// since (0.6 − 0.2) / 0.8 = 0.5.
				case BlockState.PICKABLE_GOING_TO_BAG:
					float T1 = 0.2f; // Fraction of the animation time spent reaching the peak point
					block.elapsed += Time.deltaTime;
					float alpha = Mathf.Clamp01(block.elapsed / bagAnimationTime);
					Vector3 posA = block.position + incZ + block.pickableOffset;
					Vector3 posB = posA + new Vector3(0, bagAnimationHeight, 0);
					// The target is converted into the pickable's parent space because
					// localPosition is what gets set. A key flies to the stairs instead of the
					// bag.
					var auxBag = block.pickable.transform.parent.worldToLocalMatrix.MultiplyPoint(bag.position);
					if (block.prize != null && block.prize.type == Prize.Type.KEY) {
						auxBag = block.pickable.transform.parent.worldToLocalMatrix.MultiplyPoint(stairsBlock.model.transform.position);
					}

					Vector3 pt = alpha > T1 ? Vector3.Lerp(posB, auxBag, Mathf.SmoothStep(0, 1, (alpha - T1) / (1-T1)))  :
									  		  Vector3.Lerp(posA, posB,   alpha/T1);

					block.pickable.transform.localPosition = pt;
					// In the last quarter the object shrinks linearly to 0 with r = 4 − 4α, so α =
					// 0.875 gives half the base scale.
					if (alpha > 0.75f) {
						float r = 1 - (alpha * 4 - 3);
						block.pickable.transform.localScale = new Vector3(r, r, r) * 0.00211f;
					}
					if (alpha >= 1) {
						block.state = BlockState.OUT;
						Destroy(block.pickable);
						block.pickable = null;

						// A key's arrival starts the stairs cover animation, with door effect and
						// sound.
						if (block.prize != null && block.prize.type == Prize.Type.KEY) {
							openingStairs = true;
							openingStairsTime = 0;
							var fx = Instantiate(doorFX) as GameObject;
							fx.transform.SetParent(stairsBlock.model.transform, false);
							fx.gameObject.SetActive(true);
							Zomon.AudioPlayer.PlayFX("Door");
						} else {
							Zomon.AudioPlayer.PlayFX("Object_arrive");
						}
					}
					break;
				}
				// Locks fade in or out over appearSpeedMax seconds, ending LOCKED or UNLOCKED.
				switch (block.lockState) {
				case LockState.LOCKING:
					block.lockElapsed += Time.deltaTime;
					float ratio5 = Mathf.Clamp(block.lockElapsed / appearSpeedMax, 0, 1);
					if (ratio5 >= 1) {
						block.lockState = LockState.LOCKED;
					}
					block.ColorizeLock(Color.Lerp(Color.clear, Color.white, ratio5));
					break;
				case LockState.UNLOCKING:
					block.lockElapsed += Time.deltaTime;
					float ratio6 = Mathf.Clamp(block.lockElapsed / appearSpeedMax, 0, 1);
					if (ratio6 >= 1) {
						block.lockState = LockState.UNLOCKED;
					}
					block.ColorizeLock(Color.Lerp(Color.white, Color.clear, ratio6));
					break;
				}
			}
			break;
		}
	}

	/// <summary>
	/// Makes every OUT_OF_RANGE block orthogonally next to coord clickable and starts its fade to
	/// white. Blocks in other states are left as they are, so the board opens one step at a time
	/// outward from broken cells and the stairs.
	/// </summary>
	void UnlockBlocksAround(Coordinate coord) {
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.OUT_OF_RANGE && coord.IsAdjacent(block.coord)) {
				block.fadingElapsed = 0;
				block.fadingIn = true;
				block.state = BlockState.CLICKABLE;
			}
		}
	}

	/// <summary>
	/// Recomputes which blocks are locked. A source is a block showing a creature (creaturePending
	/// or a creature model) whose state is BLOCK_DISAPPEARING or MONSTER. Around each source, a
	/// block already LOCKED stays locked, and any other CLICKABLE or OUT_OF_RANGE block starts
	/// LOCKING with a new lock object; LOCKED blocks next to no source start UNLOCKING. After
	/// BattleWon the block is MONSTER_DISAPPEARING, so it is no longer a source and its neighbours
	/// unlock.
	/// </summary>
	void UpdateLocks() {
		var lock_loosers = new HashSet<Block>();
		var lock_winners = new HashSet<Block>();
		var lock_confirmed = new HashSet<Block>();
		string log = string.Empty;
		log += "Blocks locked: ";
		// lock_loosers first holds every LOCKED block. Blocks found next to a source move to
		// lock_confirmed, and whatever remains is unlocked.
		foreach (var block in currentBlocks) {
			if (block.lockState == LockState.LOCKED) {
				log += block.coord + " ";
				lock_loosers.Add(block);
			}
		}
		log += "\n";
		foreach (var block in currentBlocks) {
			if (!block.creaturePending && block.creatureModel == null)
				continue;
			if (block.state != BlockState.BLOCK_DISAPPEARING && block.state != BlockState.MONSTER) continue;
			log += "[Locking blocks around "+block.coord+": state "+block.state+"]: ";
			foreach (var btt in currentBlocks) {
				if (btt.coord.IsCloseTo(block.coord)) {
					if (lock_loosers.Contains(btt)) {
						log += btt.coord + " ";
						lock_loosers.Remove(btt);
						lock_confirmed.Add(btt);
					} else if (btt.state == BlockState.CLICKABLE || btt.state == BlockState.OUT_OF_RANGE) {
						log += btt.coord + " ";
						if (!lock_confirmed.Contains(btt)) {
							// A block already confirmed as locked is not locked a second time.
							lock_winners.Add(btt);
						}
					}
				}
			}
			log += "\n";
		}

		foreach (var losser in lock_winners) {
			log += "- Locking block "+losser.coord+"\n";
			var lockObject = Instantiate(lockPrefab) as GameObject;
			lockObject.transform.SetParent(losser.model.transform, false);
			// Cancels the model's random quarter turn so every lock faces the same way.
			lockObject.transform.localEulerAngles = -losser.model.transform.localEulerAngles;
			lockObject.transform.localPosition = new Vector3(0f, 0.235f, 0f);
			losser.lockObject = lockObject;
			losser.lockState = LockState.LOCKING;
			losser.lockElapsed = 0;
		}
		foreach (var winner in lock_loosers) {
			log += "- Unlocking block "+winner.coord+"\n";
			winner.lockState = LockState.UNLOCKING;
			winner.lockElapsed = 0;
		}
		foreach (var fixedole in lock_confirmed) {
			log += "- Keeping block "+fixedole.coord+" as locked\n";
		}

		// The whole decision is logged as one message.
		Debug.Log(log);
	}

	/// <summary>
	/// Creates the visible object for a prize and sets pickableOffset. Model prizes get a scaled
	/// prefab under contents, while POTION, DUST, DICE and RUNE get a canvas object with an icon
	/// and a particle effect. EXIT and unknown types create nothing and leave block.pickable as it
	/// was.
	/// </summary>
	void CreatePickup(Block block, Prize prize) {
		switch(prize.type) {
		case Prize.Type.SOFT_COINS:
		case Prize.Type.PAL_COINS:
			block.pickable = Instantiate(coinsSack) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(coinsSackScale, coinsSackScale, coinsSackScale);
			// Integer Random.Range excludes its maximum, so coin sacks turn between 0 and 359
			// degrees.
			block.pickable.transform.localEulerAngles = new Vector3(0, UnityEngine.Random.Range(0, 360), 0);
			block.pickableOffset = coinsOffset;
			break;
		case Prize.Type.HEART:
			block.pickable = Instantiate(potion) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(potionScale, potionScale, potionScale);
			block.pickable.transform.localEulerAngles = new Vector3(0, 180, 0);
			block.pickableOffset = potionOffset;
			break;
		case Prize.Type.CHEST:
			block.pickable = Instantiate(chest) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(chestScale, chestScale, chestScale);
			block.pickable.transform.localEulerAngles = new Vector3(0, 180, 0);
			block.pickableOffset = chestOffset;
			break;
		case Prize.Type.KEY:
			block.pickable = Instantiate(key) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(keyScale, keyScale, keyScale);
			block.pickableOffset = keyOffset;
			break;
		case Prize.Type.VESSEL:
			block.pickable = Instantiate(vessel) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(vesselScale, vesselScale, vesselScale);
			block.pickable.transform.localEulerAngles = new Vector3(0, 180, 0);
			block.pickableOffset = vesselOffset;
			break;
		case Prize.Type.CORPSE:
			block.pickable = Instantiate(corpse) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			block.pickable.transform.localScale = new Vector3(corpseScale, corpseScale, corpseScale);
			block.pickableOffset = corpseOffset;
			break;
		case Prize.Type.POTION:
		case Prize.Type.DUST:
			block.pickable = Instantiate(objectCanvasPrefab) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			var item = Instantiate(itemPrefab) as GameObject;
			item.transform.SetParent(block.pickable.transform, false);
			item.transform.localPosition = Vector3.zero;
			ItemIconBuilder.Update(item, prize);
			block.pickableOffset = object2Doffset;
			var fx1 = Instantiate(objectFX) as GameObject;
			fx1.transform.SetParent(block.pickable.transform, false);
			fx1.transform.localScale = new Vector3(500, 500, 500);
			fx1.gameObject.SetActive(true);
			break;
		case Prize.Type.DICE:
			block.pickable = Instantiate(objectCanvasPrefab) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			var dice = Instantiate(dicePrefab) as GameObject;
			dice.transform.SetParent(block.pickable.transform, false);
			dice.transform.localPosition = Vector3.zero;
			DiceIconBuilder.Update(dice, prize.dice);
			block.pickableOffset = object2Doffset;
			var fx2 = Instantiate(objectFX) as GameObject;
			fx2.transform.SetParent(block.pickable.transform, false);
			fx2.transform.localScale = new Vector3(500, 500, 500);
			// The tint tables are indexed by the type's integer value, so a value past the end of
			// a table throws.
			fx2.GetComponent<ParticleSystem>().startColor = diceColors[(int)prize.dice.type];
			fx2.gameObject.SetActive(true);
			break;
		case Prize.Type.RUNE:
			block.pickable = Instantiate(objectCanvasPrefab) as GameObject;
			block.pickable.transform.SetParent(contents, false);
			var rune = Instantiate(runePrefab) as GameObject;
			rune.transform.SetParent(block.pickable.transform, false);
			rune.transform.localPosition = Vector3.zero;
			RuneIconBuilder.UpdateWithNoCount(rune, prize.rune);
			block.pickableOffset = object2Doffset;
			var fx3 = Instantiate(objectFX) as GameObject;
			fx3.transform.SetParent(block.pickable.transform, false);
			fx3.transform.localScale = new Vector3(500, 500, 500);
			fx3.GetComponent<ParticleSystem>().startColor = runeColors[(int)prize.rune.type];
			fx3.gameObject.SetActive(true);
			break;
		case Prize.Type.EXIT:
			break;
		default:
			Debug.LogError("Prize " + prize.type + " is not implemented yet");
			break;
		}
		// Placed at the sunk position; the state animations in Update add incZ to raise it.
		if (block.pickable != null) {
			block.pickable.transform.localPosition = block.position + block.pickableOffset;
			block.pickable.SetActive(true);
		}
	}

	/// <summary>
	/// Handles a tap while IN_GAME. The press position is cast from the pressing camera onto the
	/// plane through the three corner points, and the block whose creation-time world position is
	/// nearest wins.
	/// </summary>
	public void UserClick (BaseEventData eventData) {
		if (state != State.IN_GAME) return;

		var p0 = contents.localToWorldMatrix.MultiplyPoint(topLeftCoordinate);
		var p1 = contents.localToWorldMatrix.MultiplyPoint(topRightCoordinate);
		var p2 = contents.localToWorldMatrix.MultiplyPoint(bottomLeftCoordinate);
		var plane = new Plane(p0, p1, p2);

		var ped = eventData as PointerEventData;
		var ray = ped.pressEventCamera.ScreenPointToRay(ped.pressPosition);
		float dist;
		plane.Raycast(ray, out dist);
		var touch = ray.GetPoint(dist);

		Block touchedBlock = null;
		float bestDistance = 0f;
		foreach (var block in currentBlocks) {
			float distance = (block.worldPosition - touch).sqrMagnitude;
			if (block.state == BlockState.PICKABLE ||
			    block.state == BlockState.CLICKABLE ||
			    block.state == BlockState.MONSTER ||
			    block.state == BlockState.OPEN_STAIRS) {
				// Halving the squared distance lets these blocks win up to about 1.41 times the
				// distance: one 1.3 units away (1.69 → 0.845) beats a plain block 1.0 away.
				distance *= 0.5f; // This is the prioritary object, if someone's too close...
			}
			if (touchedBlock == null || bestDistance > distance) {
				touchedBlock = block;
				bestDistance = distance;
			}
		}

		if (touchedBlock != null) {
			// Locked and locking blocks ignore taps, and in the tutorial DungeonBoardTap can
			// refuse any tap.
			if (touchedBlock.lockState == LockState.UNLOCKED || touchedBlock.lockState == LockState.UNLOCKING) {
				if (Tutorial.Active && !Tutorial.Instance.DungeonBoardTap(touchedBlock))
					return;
				// A monster starts a battle, and only a boss battle receives the collected prizes.
				// battleActive makes OnEnable keep this board when it is shown again.
				if (touchedBlock.state == BlockState.MONSTER) {
					BattleSolo battle;
					if (touchedBlock.isBoss)
						battle = new BattleSolo(touchedBlock, touchedBlock.creature, true, Dungeon.Info.collectedPrizes);
					else
						battle = new BattleSolo(touchedBlock, touchedBlock.creature, false, null);
					battle.Send();
					Dungeon.Info.battleActive = true;
					Zomon.BattleScene.LoadBackground(Dungeon.Info.firstType.ToString());
				} else if (touchedBlock.state == BlockState.CLICKABLE) {
					if (touchedBlock.floor != null) {
						var fx = Instantiate(tapFX) as GameObject;
						fx.GetComponent<ParticleSystem>().startColor = tapFXColors[(int)Dungeon.Info.firstType];
						fx.transform.SetParent(touchedBlock.floor.transform, false);
						fx.SetActive(true);
						Zomon.AudioPlayer.PlayFX("Block_Breaking_" + UnityEngine.Random.Range(1, 3));
					}
					touchedBlock.state = BlockState.BLOCK_DISAPPEARING;
					touchedBlock.elapsed = 0;
					touchedBlock.floor.SetActive(true);
					// The creature is shown before UpdateLocks runs, and the block is already
					// BLOCK_DISAPPEARING, so it counts as a source and its neighbours lock.
					if (touchedBlock.creatureModel != null) {
						touchedBlock.creatureModel.SetActive(true);
						UpdateLocks();
					}
					// The prize object is created now so it can rise as the block sinks.
					if (touchedBlock.prize != null) {
						CreatePickup(touchedBlock, touchedBlock.prize);
					}
				} else if (touchedBlock.state == BlockState.OPEN_STAIRS) {
					Zomon.Instance.NextDungeonBoard();
				} else if (touchedBlock.state == BlockState.PICKABLE) {
					// Soft coins start the coin effect and hold the counter for 1 s, so the count
					// goes up after the effect.
					if (touchedBlock.prize.type == Prize.Type.SOFT_COINS) {
						var coinsFxObj = Instantiate(coinsFX) as GameObject;
						coinsFxObj.transform.SetParent(contents, false);
						coinsFxObj.transform.localPosition = touchedBlock.floor.transform.localPosition;
						coinsFxObj.SetActive(true);
						coinsAnimationDelay = 1f;
					}
					// Chest, vessel, heart and corpse go to OpenItem and finish in ItemOpened;
					// coins and items are added to the collected prizes here.
					switch(touchedBlock.prize.type) {
					case Prize.Type.CHEST:
						new OpenItem(touchedBlock, touchedBlock.prize).Send();
						// The block goes OUT at once, so the chest cannot be tapped again while it
						// opens.
						touchedBlock.state = BlockState.OUT;
						Debug.Log("Opening " + touchedBlock.pickable.name);
						touchedBlock.pickable.GetComponent<Animator>().SetBool("Open", true);
						Zomon.AudioPlayer.PlayFX("Chest");
						break;
					case Prize.Type.VESSEL:
						new OpenItem(touchedBlock, touchedBlock.prize).Send();
						touchedBlock.state = BlockState.PICKABLE_DISAPPEARING;
						touchedBlock.elapsed = 0;
						var vesselFxObj = Instantiate(vesselFX) as GameObject;
						vesselFxObj.transform.SetParent(touchedBlock.floor.transform, false);
						vesselFxObj.SetActive(true);
						Zomon.AudioPlayer.PlayFX("Vessel_" + UnityEngine.Random.Range(1, 3));
						break;
					case Prize.Type.PAL_COINS:
						Dungeon.Info.collectedPrizes.Add(touchedBlock.prize);
						Dungeon.Info.collectedPalCoins += touchedBlock.prize.count;
						touchedBlock.state = BlockState.PICKABLE_DISAPPEARING;
						touchedBlock.elapsed = 0;
						Zomon.AudioPlayer.PlayFX("Coins");
						break;
					case Prize.Type.SOFT_COINS:
						Dungeon.Info.collectedPrizes.Add(touchedBlock.prize);
						Dungeon.Info.collectedCoins += touchedBlock.prize.count;
						touchedBlock.state = BlockState.PICKABLE_DISAPPEARING;
						touchedBlock.elapsed = 0;
						Zomon.AudioPlayer.PlayFX("Coins");
						break;
					case Prize.Type.KEY:
						// The stairs accept taps from now on; the key flies to them and opens the
						// covers on arrival.
						stairsBlock.state = BlockState.OPEN_STAIRS;
						touchedBlock.state = BlockState.PICKABLE_GOING_TO_BAG;
						touchedBlock.elapsed = 0;
						// Show door effect after the animation of key going to backpack
						Zomon.AudioPlayer.PlayFX("Key_pick");
						break;
					case Prize.Type.HEART:
					case Prize.Type.CORPSE:
						Debug.Log("Sending open item");
						new OpenItem(touchedBlock, touchedBlock.prize).Send();
						touchedBlock.state = BlockState.OUT;
						Zomon.AudioPlayer.PlayFX("Object_click");
						break;
					case Prize.Type.RUNE:
					case Prize.Type.DICE:
					case Prize.Type.POTION:
					case Prize.Type.DUST:
						Dungeon.Info.collectedPrizes.Add(touchedBlock.prize);
						// Holds the object counter for 0.6 s while the item flies to the bag.
						objectsAnimationDelay = 0.6f;
						touchedBlock.state = BlockState.PICKABLE_GOING_TO_BAG;
						touchedBlock.elapsed = 0;
						Zomon.AudioPlayer.PlayFX("Object_click");
						break;
					default:
						Debug.LogWarning("Prize not supported: " + touchedBlock.prize.type);
						touchedBlock.state = BlockState.PICKABLE_DISAPPEARING;
						touchedBlock.elapsed = 0;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Receives the result of an OpenItem request for block. A null prize means the block's own
	/// prize was used up, as with a heart: it fades out with the potion effect, and health effects
	/// play on the team slots from 0.5 s. A bomb clears the prize, shakes the camera for 0.3 s and
	/// checks for a dead team. Pal coins play the corpse effect and are collected, and any other
	/// prize becomes a pickable that rises from the block.
	/// </summary>
	public void ItemOpened(Block block, Prize prize) {
		Debug.Log("Item opened: " + (block.pickable == null ? block.prize.ToString() : block.pickable.ToString()) + " prize: " + prize);
		if (prize == null) {
			if (block.prize != null) {
				Debug.Log("Item acquired: " + block.prize);
				block.state = BlockState.PICKABLE_DISAPPEARING;
				block.elapsed = 0;
				var potionFxObj = Instantiate(potionFX) as GameObject;
				potionFxObj.transform.SetParent(block.floor.transform, false);
				potionFxObj.SetActive(true);
				AddZomonIconHealthAnimations(0.5f);
				Zomon.AudioPlayer.PlayFX("potions");
			}
		} else if (prize.type == Prize.Type.BOMB) {
			if (block.floor != null) {
				var fxObj = Instantiate(explosionFX) as GameObject;
				fxObj.transform.SetParent(block.floor.transform, false);
				fxObj.SetActive(true);
				Zomon.AudioPlayer.PlayFX("Bomb");
			}
			block.prize = null;
			block.state = BlockState.OUT;
			var shaker = mainCamera.GetComponent<CameraShake>();
			shaker.shakeTime = 0.3f;
			shaker.shakeAmount = 0.2f;
			shaker.enabled = true;
			// Rebuilds the slots and shows the death message when no creature has health left.
			CheckUserDeath();
		} else if (prize.type == Prize.Type.PAL_COINS) {
			// Corpse, create item
			if (block.floor != null) {
				var deathFxObj = Instantiate(corpseFX) as GameObject;
				deathFxObj.transform.SetParent(block.floor.transform, false);
				deathFxObj.SetActive(true);
				var palFxObj = Instantiate(palCoinsFX) as GameObject;
				palFxObj.transform.SetParent(contents, false);
				palFxObj.transform.localPosition = block.floor.transform.localPosition;
				palFxObj.SetActive(true);
				objectsAnimationDelay = 0.5f;
			}
			block.state = BlockState.PICKABLE_DISAPPEARING;
			block.elapsed = 0;
			Dungeon.Info.collectedPrizes.Add(prize);
		} else {
			CreatePickup(block, prize);
			block.prize = prize;
			if (block.pickable != null) {
				block.state = BlockState.PICKABLE_APPEARING;
				block.elapsed = 0;
			}
		}
		Debug.Log("Block state after open item: " + block.state + " pickable: " + block.pickable + " prize: " + block.prize);
	}

	/// <summary>
	/// Called after a won battle: optional loot is created on the block, the creature sinks, and
	/// locks are recalculated without this block as a source.
	/// </summary>
	public void BattleWon(Block block, Prize prize) {
		if (prize != null) {
			CreatePickup(block, prize);
			block.prize = prize;
		}
		block.state = BlockState.MONSTER_DISAPPEARING;
		block.elapsed = 0;

		UpdateLocks();
	}

	public void BattleLost(Block block) {
	}

	/// <summary>
	/// The tutorial shows no pause dialog.
	/// </summary>
	public void Pause() {
		if (Tutorial.Active)
			return;
		Zomon.Popup.ShowDungeonPauseDialog();
	}

	/// <summary>
	/// Returns the model of the first clickable, unlocked block in currentBlocks order (column by
	/// column), or null if there is none.
	/// </summary>
	public GameObject GetAnyInteractiveBlock() {
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.CLICKABLE && block.lockState == LockState.UNLOCKED)
				return block.model;
		}
		return null;
	}
	
	/// <summary>
	/// Creature icon of the first MONSTER block, or null.
	/// </summary>
	public GameObject GetAnyEnemyMonster() {
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.MONSTER)
				return block.creatureModel;
		}
		return null;
	}
	
	/// <summary>
	/// Only fully shown pickables count, not ones still appearing or leaving.
	/// </summary>
	public GameObject GetAnyPickable(Prize.Type type) {
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.PICKABLE && block.prize != null && block.prize.type == type)
				return block.pickable;
		}
		return null;
	}
	
	/// <summary>
	/// The key pickable only when its block is not locked.
	/// </summary>
	public GameObject GetPickableKey() {
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.PICKABLE && block.prize.type == Prize.Type.KEY && block.lockState == LockState.UNLOCKED) 
				return block.pickable;
		}
		return null;
	}
	
	/// <summary>
	/// Null until the cover animation has finished, even though the stairs accept taps from the
	/// moment the key is picked.
	/// </summary>
	public GameObject GetPickableDoor() {
		if (!stairsOpen)
			return null;
		foreach (var block in currentBlocks) {
			if (block.state == BlockState.OPEN_STAIRS) 
				return block.model;
		}
		return null;
	}

	/// <summary>
	/// Refreshes the slots, then shows the death message unless some slot holds a creature with
	/// health other than 0; a team with every slot empty also counts as dead.
	/// </summary>
	void CheckUserDeath() {
		var team = Dungeon.Info.playerTeam;
		if (team == null) {
			// This could only happen if generating the dungeon failed
			return;
		}
		SetupGUI();
		for (int i = 0; i < 5; i++) {
			if (team.Creatures[i] != null && team.Creatures[i].currentHealth != 0) {
				return;
			}
		}
		Zomon.Popup.ShowDungeonDeathMessage();
	}

	/// <summary>
	/// Rebuilds the slots so revived creatures show their new state.
	/// </summary>
	public void PlayerBoughtRevival () {
		SetupGUI();
	}

	// Anim
	private float coinsShown;
	/// <summary>
	/// Displayed object count, held while objectsAnimationDelay runs.
	/// </summary>
	private float objectsShown;
	/// <summary>
	/// animatingGUI is true while the coin count animates, and GUIelapsed holds its seconds so far.
	/// </summary>
	private bool animatingGUI;
	private float GUIelapsed;
}
