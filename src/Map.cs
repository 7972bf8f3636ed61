/*
 * Builds and maintains a scrolling world map of dungeon icons, friend and boss avatars, and
 * optional map icons under three content containers, either as the playable map or as a
 * non-interactive splash-screen background (isBackgroundMap). CreateContent filters Dungeon.List,
 * snapshots it, works out locking and instantiates the prefabs. UpdateContent, driven by OnEnable
 * and the data callbacks, either patches names and stars in place or rebuilds everything. Update
 * keeps the event bar, expiry labels and Black Market alert current and sends a GetDungeons
 * request when those states change. LateUpdate either hides objects outside the visible band
 * through a sorted visibility cache or resizes the background panel to the screen aspect.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;

public class Map : MonoBehaviour
{
	public bool			 isBackgroundMap;								// If true, the map will be used as a background (used in SplashScreen)
	public Toggle		 foldMapToggle, unfoldMapToggle;
	public GameObject 	contentDungeons, contentLines, contentBackgroundIcons;				// Content of the map
	public RectTransform canvasContent;							// Rect transform of content of the map
	public RectTransform canvasPanel;
	public GameObject	 dungeonObject, dotObject, playerIconObject;		// Object to be instantiated on the map
	public GameObject	 mesh;
	public ScrollRect	 scroller;
	public RawImage		 backgroundTile;
	public float		 dotSeparation = 32;							// Minimum separation between dots to show line between dungeons
	public float		 dungeonMargin = 24;							// No dots within dungeonMargin pixels between 2 dungeons
	[HideInInspector]			
	public List<MapIcon> mapIcons = new List<MapIcon>();			// List of map icons owned by the player
	/// <summary>
	/// Dungeons picked by the last CreateContent call: NORMAL-section ones for the playable map,
	/// SPECIAL, SPECIAL_EVENT and the current EVENT level for the background map.
	/// </summary>
	private List<Dungeon>	dungeonList = new List<Dungeon>();
	private Dungeon			playerDungeon;							// Lowest dungeon that hasn't been played
	/// <summary>
	/// Keyed by sequenceNumber rather than id; filled in AddDungeon only for non-zero sequence
	/// numbers and cleared on each rebuild.
	/// </summary>
	private Dictionary<int, Dungeon>		dungeonsById = new Dictionary<int, Dungeon>();
	/// <summary>
	/// Instantiated dungeon GameObject for each dungeon id, used to update names and stars in place
	/// without a rebuild.
	/// </summary>
	private Dictionary<int, GameObject>		dungeonObjectById = new Dictionary<int, GameObject>();
	/// <summary>
	/// Snapshot of dungeonList made with Copy() at build time; UpdateContent compares current
	/// values against it to decide whether a full rebuild is needed.
	/// </summary>
	private Dictionary<int, Dungeon>		allDungeonsById = new Dictionary<int, Dungeon>();
	public Sprite		 basicDungeonSprite;
	public Sprite		 bronzeStar;
	public Sprite		 silverStar;
	public Sprite		 goldStar;
	public Sprite		 playerSprite;
	/// <summary>
	/// Values of dotSeparation and dungeonMargin used by the last build; Update compares the public
	/// fields against them and rebuilds when they change.
	/// </summary>
	private float		 m_dotSeparation;
	private float		 m_dungeonMargin;
	public float		 dungeonOffsetY;						// Offset on Y for dungeon icons
	public float		 bottomMargin = 146, topMargin = 146;	// Extra margins outside visible area ensuring objects show up before becoming visible
	[Header("Background map scroll scale")]
	public float		 baseHeight = 960;
	public float		 ratioHeight = 2048;
	public float		 basePos = 546;
	public float		 ratioPos = 1408;
	public RectTransform eventBar;
	private Image 			blackMarketAlert;
	/// <summary>
	/// Black Market flag value seen on the previous frame; Update compares it with the current flag
	/// to detect a change.
	/// </summary>
	private bool			blackMarketActive;
	/// <summary>
	/// Set while a GetDungeons request sent from this map is outstanding and cleared in
	/// DungeonDataReceived, so at most one request is sent at a time.
	/// </summary>
	private bool			getDungeonsPending;

	[HideInInspector]
	private Animator animator;
	/// <summary>
	/// Static, so it is shared by every Map instance; ScrollToNextDungeon scrolls to the top only
	/// while it is false.
	/// </summary>
	public static bool lockCurrentScrollPosition = true;

	private int			userEventDungeonLevel;
	/// <summary>
	/// Set once an event expiry countdown has been shown, so that exactly one refresh is requested
	/// when that countdown runs out.
	/// </summary>
	private bool		showingTimers;

	/// <summary>
	/// Current selection for dungeons and map icons; SelectDungeon and SelectMapIcon clear both
	/// first, so at most one of them is non-null.
	/// </summary>
	private GameObject	selectedDungeon;
	private GameObject	selectedMapIcon;
	/// <summary>
	/// Highest y among unlocked dungeons, recomputed in UpdateScrollSizes and used to size the
	/// scroll content.
	/// </summary>
	private float		maxY;

	void Start()
	{
		// FoldMap and UnfoldMap use animator, so they need a mesh with an Animator component.
		if(mesh != null)
		{
			animator = mesh.GetComponent<Animator>();
		}
	}

	void OnEnable()
	{
		// Zomon.Instance will be null if coming from the Zomon module editor
		if(Zomon.Instance == null)
		{
			return;
		}

		// Vertical scrolling may have been switched off by DisableScrollingInTutorial, so it is
		// switched back on each time the map is shown.
		if(scroller != null)
		{
			scroller.vertical = true;
		}

		// Seeds the previous-frame flag so that the first Update after enabling does not treat the
		// current Black Market state as a change.
		blackMarketActive = Player.IsFlagActive(Player.Flag.ALERT_SPECIAL_SHOP);
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.ROLL_MAP);
		UpdateContent();

		if(isBackgroundMap == true)
		{
			// The background map loads its tile texture from the "events" asset bundle, using the
			// map name from GameStrings.
			backgroundTile.texture = AssetManager.GetAssetFromBundle<Texture>("events", "maps/"+GameStrings.Instance.specialMap);
		}
		else
		{
			// The coroutine checks lockCurrentScrollPosition before its first yield, so it reads
			// the value from before the next line sets it to true. A false value therefore scrolls
			// once, and every later enable stays put until something clears the flag.
			StartCoroutine(ScrollToNextDungeon());
			lockCurrentScrollPosition = true;
		}
	}


	/// <summary>
	/// Ignores the value passed in and reads the content's local position instead. While a tutorial
	/// is active and the content sits within 0.1 of y = 0, vertical scrolling is switched off;
	/// Update turns it back on once the tutorial ends.
	/// </summary>
	public void DisableScrollingInTutorial(Vector2 position)
	{
		position = scroller.content.localPosition;

		if(Tutorial.Active == true && Mathf.Abs(position.y) < 0.1f)
		{
			scroller.vertical = false;
		}
	}

	void OnDisable()
	{
		// Zomon.Instance will be null if coming from the Zomon module editor
		if(Zomon.Instance == null)
		{
			return;
		}

		// Clears the selection so that a dungeon or map icon is not left highlighted when the map
		// is shown again.
		Unselect();
	}

	void Update()
	{
		/////////////////////
		// Event
		/////////////////////
		if(eventBar != null)
		{
			if(Dungeon.Event != null)
			{
				eventBar.gameObject.SetActive(true);
				
				// A rank of 0 means no ranking yet, so the position label is blanked. Otherwise
				// the n0 format adds group separators, for example rank 12345 shows as #12,345
				// under an English culture.
				if(Dungeon.Event.rank == 0)
				{
					eventBar.Find("Panel/Position").GetComponent<Text>().text = "";
					eventBar.Find("Panel/Points").GetComponent<Text>().text = "Not ranked yet";
				}
				else
				{
					eventBar.Find("Panel/Position").GetComponent<Text>().text = string.Format("#{0:n0}", Dungeon.Event.rank);
					eventBar.Find("Panel/Points").GetComponent<Text>().text = string.Format("{0:n0} points", Dungeon.Event.points);
				}
				eventBar.Find("Info/Title").GetComponent<Text>().text = Dungeon.Event.name;
				eventBar.Find("Info/Remaining").GetComponent<Text>().text = Dungeon.Event.expiresIn.ToRelativeDateString();
			}
			else
			{
				eventBar.gameObject.SetActive(false);
			}
		}
		/////////////////////
		// End of Event
		/////////////////////

		if(m_dungeonMargin != dungeonMargin || (m_dotSeparation != dotSeparation && dotSeparation >= 8))
		{
			CreateContent();
		}
		
		if(Tutorial.Active == false && scroller != null && scroller.vertical == false)
		{
			Debug.Log("Enabling vertical scroll in map");
			scroller.vertical = true;
		}

		// Refreshes only the countdown text each frame, because the relative time changes as time
		// passes while rank and points do not.
		if(Dungeon.Event != null && eventBar != null && eventBar.gameObject.activeSelf == true)
		{
			eventBar.Find("Info/Remaining").GetComponent<Text>().text = Dungeon.Event.expiresIn.ToRelativeDateString();
		}

		bool newBlackMarketActive = Player.IsFlagActive(Player.Flag.ALERT_SPECIAL_SHOP);

		if(isBackgroundMap == true)
		{
			string		 expiration = string.Empty;

			// A default DateTime means there is no event expiration, so expiration stays empty and
			// the per-dungeon labels below are hidden.
			if(Dungeon.EventExpiration != default(DateTime))
			{
				expiration = "Expires soon!";
				// A future expiration shows a relative countdown. A past one shows "Expires soon!"
				// and, only on the first frame after a countdown was shown, requests fresh dungeon
				// data.
				if(Dungeon.EventExpiration > DateTime.Now)
				{
					expiration = Dungeon.EventExpiration.ToRelativeDateString();
					showingTimers = true;
				}
				else if (showingTimers == true
						 && getDungeonsPending == false)
				{
					showingTimers = false;
					getDungeonsPending = true;
					new GetDungeons(background: true).Send();
				}
			}

			for(int i = 0; i < contentDungeons.transform.childCount; i++)
			{
				Transform		 dungeon = contentDungeons.transform.GetChild(i);
				Transform		 expirationParent = dungeon.Find("Background/Expiration");
				Transform		 expirationText = dungeon.Find("Background/Expiration/Text");
			
				if(expirationText != null && expirationParent != null)
				{
					// Children named "dungeon_-" belong to dungeons with negative ids, such as -1
					// and -2, which PlayDungeon routes to the ruins and the coliseum; these never
					// show an expiration label.
					if(dungeon.name.StartsWith("dungeon_-") == true || expiration.Length == 0)
					{
						expirationParent.gameObject.SetActive(false);
					}
					else
					{
						expirationText.GetComponent<Text>().text = expiration;
					}
				}
			}

			if (blackMarketAlert  != null)
			{
				blackMarketAlert.gameObject.SetActive(newBlackMarketActive);
			}
		}

		// If there is no pending GetDungeon message and Black Market just became active or inactive
		// request the dungeon data
		if (getDungeonsPending == false)
		{
			// Only a transition counts: the flag is compared with last frame's value, so a steady
			// state sends nothing.
			bool				newBlackMarketActivated	= blackMarketActive == false && newBlackMarketActive == true;
			bool				oldBlackMarketDeactivated = blackMarketActive == true && newBlackMarketActive == false;

			if (newBlackMarketActivated == true || oldBlackMarketDeactivated == true)
			{
				Debug.Log(String.Format("Sending GetDungeons message due to Black Market {0}", newBlackMarketActivated == true ? "activation" : "deactivation"));
				getDungeonsPending = true;
				new GetDungeons(background: true).Send();
			}
		}
			
		// This is stored every frame, even when a request is pending. A flip that happens while a
		// request is outstanding is therefore not detected again once the request completes.
		blackMarketActive = newBlackMarketActive;
	}
	
	public void FoldMap()
	{
		gameObject.SetActive(true); // needed on first run
		mesh.gameObject.SetActive(true); // needed on first run
		// Drives the "Fold" parameter on the mesh Animator; the animations are defined on the
		// controller, not here.
		animator.SetBool("Fold", true);
	}
	
	public void UnfoldMap()
	{
		gameObject.SetActive(true); // needed on first run
		mesh.gameObject.SetActive(true); // needed on first run
		animator.SetBool("Fold", false);
	}

	public void DungeonDataReceived()
	{
		// Clears the pending flag set by Update so that later state changes can trigger a new
		// request.
		getDungeonsPending = false;

		// If this map is being shown, update content
		if(isBackgroundMap == false && gameObject.activeInHierarchy == true)
		{
			UpdateContent();
		}
	}

	public void DungeonListReceived()
	{
		// A new dungeon list always forces a full rebuild instead of the in-place update.
		UpdateContent(true);
	}

	/// <summary>
	/// Spawns a friend avatar at a dungeon's position. It returns null when no prefab is assigned,
	/// and callers must allow for that.
	/// </summary>
	private GameObject AddPlayerIcon(string name, float x, float y, bool corpse, int zomonId)
	{
		// Map icon prefab not set (usually Zomon Editor), return null object
		if(playerIconObject == null)
		{
			return null;
		}

		GameObject p = Instantiate(playerIconObject);
		
		p.SetActive(true);
		p.transform.SetParent(contentDungeons.transform, false);
		// Dungeons are inserted as first siblings while player icons go last, so the avatars are
		// drawn over the dungeon icons.
		p.transform.SetAsLastSibling();
		RectTransform r = p.GetComponent<RectTransform>();

		r.localScale = playerIconObject.transform.localScale;
		
		r.anchoredPosition = new Vector3(x, y, 0);

		// A zomonId of -1 leaves the prefab's default look; an id missing from Creature.byId is
		// logged and also leaves the default look.
		if(zomonId != -1)
		{
			Creature	 c;

			if (Creature.byId.TryGetValue(zomonId, out c) == true)
			{
				CreatureIconBuilder.Update(p, c);
			}
			else
			{
				Debug.LogError("Invalid zomon id "+zomonId+" for player icon "+name);
			}
		}

		Text		 nameText = p.GetComponentInChildren<Text>();

		if(nameText != null)
		{
			nameText.text = name;
		}

		return p;
	}


	public void Unselect()
	{
		UnselectDungeon();
		UnselectMapIcon();
	}

	public void UnselectDungeon()
	{
		if (selectedDungeon != null)
		{
			// An inactive object, for example one hidden by the visibility cache, cannot play its
			// animation, so the parts the Selected state would show are hidden directly.
			if (selectedDungeon.activeInHierarchy == true)
			{
				selectedDungeon.GetComponent<Animator>().Play("Unselected");
			}
			else
			{
				selectedDungeon.transform.Find("Start Button").gameObject.SetActive(false);
				selectedDungeon.transform.Find("Background").gameObject.SetActive(false);
			}

			selectedDungeon = null;
		}
	}
	public void SelectDungeon(Dungeon d)
	{
		// Locked dungeons cannot be selected, so their Play button never appears.
		if(d.locked == true)
		{
			Debug.Log("Ignoring attempt to select dungeon "+d.id+" because it is locked");
			return;
		}

		// Dungeons are found by the name AddDungeon gives their object, not through
		// dungeonObjectById.
		string			 dName = "dungeon_" + d.id;

		for (int i = 0; i < contentDungeons.transform.childCount; i++)
		{
			Transform		 dungeon = contentDungeons.transform.GetChild(i);
			GameObject		 d2 = dungeon.gameObject;
			
			if (d2.name == dName)
			{
				// Selecting the dungeon that is already selected does nothing, so the Selected
				// animation does not restart.
				if (selectedDungeon == d2)
				{
					return;
				}

				// Clears both the dungeon and the map icon selection, since only one item may be
				// selected at a time.
				Unselect();

				Transform start = dungeon.Find("Button");

				if(start == null)
				{
					return;
				}
				
				selectedDungeon = d2;

				// A dungeon whose friend is a corpse shows "Help" instead of "Play" on its start
				// button.
				selectedDungeon.transform.Find("Start Button/Text").GetComponent<Text>().text = (d.friendIsACorpse ? "Help" : "Play");
				
				// When the object is currently hidden by the visibility cache, it is still
				// recorded as selected but is not animated or given a visible button.
				if (d2.activeInHierarchy == true)
				{
					d2.GetComponent<Animator>().Play("Selected");
					start.gameObject.SetActive(true);
				}
			}
		}
	}

	public void PlayDungeon(Dungeon d)
	{
		if(d.locked == false)
		{
			// Ids -1 and -2 open the ancient ruins and the coliseum screens instead of starting a
			// dungeon; any other id is played. Locked dungeons are ignored.
			if(d.id == -1)
			{
				Zomon.Instance.ShowAncientRuins();
			}
			else if(d.id == -2)
			{
				Zomon.Instance.ShowColiseum();
			}
			else
			{
				Zomon.Instance.PlayDungeon(d);
			}
		}
	}

	public void UnselectMapIcon()
	{
		if (selectedMapIcon != null)
		{
			if (selectedMapIcon.activeInHierarchy == true)
			{
				selectedMapIcon.GetComponent<Animator>().Play("Unselected");
			}
			else
			{
				selectedMapIcon.transform.Find("Start Button").gameObject.SetActive(false);
				selectedMapIcon.transform.Find("Background").gameObject.SetActive(false);
			}
			
			selectedMapIcon = null;
		}
	}

	public void SelectMapIcon(MapIcon m)
	{
		GameObject			  content = null;

		// Only icons anchored to "background" have a container; any other anchoring leaves the
		// method with nothing selected.
		if(m.anchoring == "background")
		{
			content = contentBackgroundIcons;
		}

		if(content == null)
		{
			return;
		}

		string			 mapIconName = "map_icon_" + m.id;

		for (int i = 0; i < content.transform.childCount; i++)
		{
			Transform		 dungeon = content.transform.GetChild(i);
			GameObject		 m2 = dungeon.gameObject;
			
			if (m2.name == mapIconName)
			{
				if (selectedMapIcon == m2)
				{
					return;
				}
				
				Unselect();
				
				Transform start = dungeon.Find("Button");
				
				if(start == null)
				{
					return;
				}
				
				selectedMapIcon = m2;

				selectedMapIcon.transform.Find("Start Button/Text").GetComponent<Text>().text = m.buttonVerb;
				
				if (m2.activeInHierarchy == true)
				{
					m2.GetComponent<Animator>().Play("Selected");
					start.gameObject.SetActive(true);
				}
			}
		}
	}


	public void PerformActionMapIcon(MapIcon m)
	{
		// The handler is chosen by its string name; only "HandleBlackMarketShop" is recognised,
		// and other names are logged as a warning.
		if(m.buttonHandler == "HandleBlackMarketShop")
		{
			HandleBlackMarketShop();
		}
		else
		{
			Debug.LogWarning(string.Format("Unknown map icon button handler: {0}", m.buttonHandler));
		}
	}

	private void UpdateDungeonStars(Dungeon d)
	{
		GameObject		 game = null;

		// Dungeons without an instantiated object, such as those filtered out of the current map,
		// are skipped.
		if(dungeonObjectById.TryGetValue(d.id, out game) == false)
		{
			return;
		}

		Image			 star1 = game.transform.FindChild("star1").GetComponent<Image>();
		Image			 star2 = game.transform.FindChild("star2").GetComponent<Image>();
		Image			 star3 = game.transform.FindChild("star3").GetComponent<Image>();

		// Any score of 1 or more first re-enables all three stars, because earlier calls may have
		// hidden some; the switch then hides or re-sprites them.
		if(d.playerScore >= 1)
		{
			star1.gameObject.SetActive(true);
			star2.gameObject.SetActive(true);
			star3.gameObject.SetActive(true);
		}

		// Scores 1 to 9 map to three stars in steps of bronze, silver and gold. For example, 5
		// gives silver, silver, bronze and 7 gives gold, silver, silver. A score of 0 or any value
		// outside 1 to 9 hides all three.
		switch(d.playerScore)
		{
		default:
			star1.gameObject.SetActive(false); 
			star2.gameObject.SetActive(false); 
			star3.gameObject.SetActive(false); 
			break;
		case 1:
			star1.sprite = bronzeStar;
			star2.gameObject.SetActive(false); 
			star3.gameObject.SetActive(false); 
			break;
		case 2:
			star1.sprite = bronzeStar;
			star2.sprite = bronzeStar;
			star3.gameObject.SetActive(false); 
			break;
		case 3:
			star1.sprite = bronzeStar;
			star2.sprite = bronzeStar;
			star3.sprite = bronzeStar;
			break;
		case 4:
			star1.sprite = silverStar;
			star2.sprite = bronzeStar;
			star3.sprite = bronzeStar;
			break;
		case 5:
			star1.sprite = silverStar;
			star2.sprite = silverStar;
			star3.sprite = bronzeStar;
			break;
		case 6:
			star1.sprite = silverStar;
			star2.sprite = silverStar;
			star3.sprite = silverStar;
			break;
		case 7:
			star1.sprite = goldStar;
			star2.sprite = silverStar;
			star3.sprite = silverStar;
			break;
		case 8:
			star1.sprite = goldStar;
			star2.sprite = goldStar;
			star3.sprite = silverStar;
			break;
		case 9:
			star1.sprite = goldStar;
			star2.sprite = goldStar;
			star3.sprite = goldStar;
			break;
		}

		// Update boss zomon
		Transform		 boss = game.transform.Find("Boss");

		// The boss avatar is revealed once the score reaches 3. Because it is only switched on
		// here and never off, it stays visible afterwards.
		if(boss != null && d.playerScore >= 3 && boss.gameObject.activeSelf == false)
		{
			Creature		 c;

			if (Creature.byId.TryGetValue(d.bossZomonId, out c) == true)
			{
				CreatureIconBuilder.Update(boss.gameObject, c);
				boss.gameObject.SetActive(true);
			}
		}

		UpdateDungeonIcon(game.transform, d);
	}

	private void UpdateDungeonIcon(Transform o, Dungeon d)
	{
		if (string.IsNullOrEmpty(d.icon) == false)
		{
			// Locked dungeons use a sprite with the "_locked" suffix; for example, icon "cave"
			// becomes "cave_locked".
			string		 iconName = d.icon + (d.locked ? "_locked" : string.Empty);
			Sprite		 sprite = null;

			// Event dungeon icons come from the "events" asset bundle, all others from the
			// SpriteLibrary "dungeonicon" set; a missing sprite falls back to basicDungeonSprite.
			if (d.section == Dungeon.Section.SPECIAL_EVENT || d.section == Dungeon.Section.EVENT)
			{
				sprite = AssetManager.GetAssetFromBundle<Sprite>("events", "/dungeonicon/" + iconName);
			}
			else
			{
				sprite = SpriteLibrary.GetSprite("dungeonicon", iconName);
			}

			if (sprite == null)
			{
				Debug.LogError("Dungeon icon " + iconName + " not found");
				sprite = basicDungeonSprite;
			}
			o.Find("Button").GetComponent<Image>().sprite = sprite;
			o.Find("Button").GetComponent<Image>().SetNativeSizeScaled(2.1276596f);
		}
	}
	private void AddDungeon(Dungeon d)
	{
		GameObject p = Instantiate(dungeonObject);
		
		p.SetActive(true);
		p.transform.SetParent(contentDungeons.transform, false);
		// Each new dungeon is moved to first sibling, so dungeons added later sit below earlier
		// ones and all dungeons sit below the player icons added before them.
		p.transform.SetAsFirstSibling();
		RectTransform r = p.GetComponent<RectTransform>();

		// Uses the dot prefab's scale, not the dungeon prefab's own scale.
		r.localScale = dotObject.transform.localScale;
		
		r.anchoredPosition = new Vector2(d.x, d.y + dungeonOffsetY);

		if(d.sequenceNumber != 0)
		{
			dungeonsById[d.sequenceNumber] = d;
		}

		dungeonObjectById[d.id] = p;

		Transform		 boss = p.transform.Find("Boss");

		if(boss != null)
		{
			Creature		 c;

			if (d.playerScore >= 3 && Creature.byId.TryGetValue(d.bossZomonId, out c) == true)
			{
				CreatureIconBuilder.Update(boss.gameObject, c);
				boss.gameObject.SetActive(true);
			}
			else
			{
				boss.gameObject.SetActive(false);
			}
		}

		UpdateDungeonIcon(p.transform, d);

		p.name = "dungeon_" + d.id;
		Text t = p.transform.Find("Background/Text").GetComponent<Text>();
		Button b = p.GetComponent<Button>();
		Button startButton = p.transform.Find("Start Button").GetComponent<Button>();
		t.text = d.name;
		// The listeners capture the Dungeon instance, so selecting and playing always act on that
		// object even if its fields change before the next rebuild.
		b.onClick.AddListener(delegate { SelectDungeon(d); });
		startButton.onClick.AddListener(delegate { PlayDungeon(d); });
		
		UpdateDungeonStars(d);

		// Disable expiration and boss thing for event dungeons
		if (d.section == Dungeon.Section.NORMAL || d.section == Dungeon.Section.SPECIAL_EVENT)
		{
			// Do nothing
		}
		else
		{
			if(d.section == Dungeon.Section.EVENT)
			{
				p.transform.Find("Background/Expiration").gameObject.SetActive(false);
			}
			p.transform.Find("Stars BG").gameObject.SetActive(false);
		}

		
		// Show boss if in event section
		if(d.section == Dungeon.Section.EVENT)
		{
			// Dungeon.Event is dereferenced without a check. EVENT dungeons only reach this point
			// through the background map, which adds them only while Dungeon.Event is set.
			if(Dungeon.Event.bossFight != null)
			{
				Creature			 bossData = Dungeon.Event.bossFight.Boss;
				Transform			 bossIcon = p.transform.Find("Button/EventBoss");

				if(bossIcon != null && bossData != null)
				{
					CreatureIconBuilder.Update(bossIcon.gameObject, bossData);

					// Update boss avatar health
					bossIcon.Find("Health Bar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 252f * Dungeon.Event.bossFight.HealthBar);
					bossIcon.Find("Health Bar").gameObject.SetActive(true);
					bossIcon.Find("Dead").gameObject.SetActive(Dungeon.Event.bossFight.bossHealth == 0);

					bossIcon.gameObject.SetActive(true);
				}
			}


			if(Dungeon.Event.allyFights != null)
			{
				foreach(EventBossFight ally in Dungeon.Event.allyFights)
				{
					GameObject			 friendObject = Instantiate(playerIconObject);

					// Position friend on cirle
					float				 angle = (ally.position - 0.5f) * Mathf.PI / 3;

					if(ally.Boss != null)
					{
						CreatureIconBuilder.Update(friendObject.gameObject, ally.Boss);
					}

					// Update boss avatar health
					friendObject.transform.Find("Health Bar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 252f * ally.HealthBar);
					friendObject.transform.Find("Health Bar").gameObject.SetActive(true);
					friendObject.transform.Find("Dead").gameObject.SetActive(ally.bossHealth == 0);
					
					// The arc is an ellipse with radii 300 by 240, raised by 60; for example,
					// position 0.5 lands at (300, 60) relative to the dungeon.
					friendObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(300 * Mathf.Cos(angle), 240 * Mathf.Sin(angle) + 60);

					// Add to map
					friendObject.transform.SetParent(p.transform, false);

					Button			 buttonAlly = friendObject.GetComponent<Button>();
					Button			 startButtonAlly = friendObject.transform.Find("Start Button").GetComponent<Button>();
					// Declared inside the loop so that each pair of listeners refers to its own
					// ally fight.
					EventBossFight		 bossFightRef = ally;

					startButtonAlly.onClick.AddListener(delegate { Zomon.Popup.ShowEventBossFight(bossFightRef); });
					buttonAlly.onClick.AddListener(delegate { Zomon.Popup.ShowEventBossFight(bossFightRef); });
					friendObject.SetActive(true);
				}
			}
		}
	}
	
	private void UpdateMapIcon(Transform o, MapIcon m)
	{
		// Map icons always use the SpriteLibrary "dungeonicon" set and have no locked variant; a
		// missing sprite falls back to basicDungeonSprite.
		if (string.IsNullOrEmpty(m.icon) == false)
		{
			string		 iconName = m.icon;
			Sprite		 sprite = null;
			
			sprite = SpriteLibrary.GetSprite("dungeonicon", iconName);
			
			if (sprite == null)
			{
				Debug.LogError("Map icon " + iconName + " not found");
				sprite = basicDungeonSprite;
			}
			o.Find("Button").GetComponent<Image>().sprite = sprite;
			o.Find("Button").GetComponent<Image>().SetNativeSizeScaled(2.1276596f);
		}
	}
	
	private void AddMapIcon(MapIcon m)
	{
		GameObject			  content = null;

		if(m.anchoring == "background")
		{
			content = contentBackgroundIcons;
		}
		// Unity's implicit bool check on the GameObject; with no container for the anchoring,
		// nothing is created.
		if(content)
		{
			// Map icons reuse the dungeon prefab and then hide the parts that only apply to
			// dungeons: stars, flag and expiration.
			GameObject p = Instantiate(dungeonObject);
			
			p.SetActive(true);
			p.transform.SetParent(content.transform, false);
			p.transform.SetAsFirstSibling();
			RectTransform r = p.GetComponent<RectTransform>();
			
			r.localScale = dotObject.transform.localScale;
			
			r.anchoredPosition = new Vector2(m.x, m.y + dungeonOffsetY);
			
			UpdateMapIcon(p.transform, m);
			
			p.name = "map_icon_" + m.id;
			Text t = p.transform.Find("Background/Text").GetComponent<Text>();
			Button b = p.GetComponent<Button>();
			Button startButton = p.transform.Find("Start Button").GetComponent<Button>();
			Transform startButtonText = startButton.transform.Find("Text");
			t.text = m.title;
			startButtonText.GetComponent<Text>().text = m.buttonVerb;
			b.onClick.AddListener(delegate { SelectMapIcon(m); });
			startButton.onClick.AddListener(delegate { PerformActionMapIcon(m); });
			
			p.transform.Find("Stars BG").gameObject.SetActive(false);
			p.transform.Find("star1").gameObject.SetActive(false); 
			p.transform.Find("star2").gameObject.SetActive(false); 
			p.transform.Find("star3").gameObject.SetActive(false);
			p.transform.Find("Flag").gameObject.SetActive(false);
			p.transform.Find("Background/Expiration").gameObject.SetActive(false);

			// The icon with id 1 keeps its alert image in blackMarketAlert, which Update toggles
			// for the background map.
			if(m.id == 1)
			{
				blackMarketAlert = p.transform.Find("Button/Alert Icon").gameObject.GetComponent<Image>();
			}
		}
	}

	private void AddLine(float x, float y, float x2, float y2)
	{
		Vector2		 pos1 = new Vector2(x, y);
		Vector2		 pos2 = new Vector2(x2, y2);
		float		 length = (pos2 - pos1).magnitude;
		float		 adjustedLength = length - dungeonMargin * 2;

		// Number of dots to add
		int			 count = (int)(adjustedLength / dotSeparation);
		
		// Actual dot separation to cover entire line
		float		 actualDotSeparation = adjustedLength / count;

		// Direction from pos1 to pos2
		Vector2		 direction = (pos2 - pos1).normalized;

		pos1 += direction * dungeonMargin;
		direction *= actualDotSeparation;

		// Add dots
		for(int i = 0; i <= count; i++)
		{
			GameObject		 l = Instantiate(dotObject);
			l.SetActive(true);
			l.transform.SetParent(contentLines.transform, false);
			RectTransform r = l.GetComponent<RectTransform>();
			r.localScale = dotObject.transform.localScale;
			r.anchoredPosition = pos1 + direction * i;
		}
	}
	private void AddLines()
	{
		BSpline b = new BSpline();
		b.Strength = 0.5f;

		foreach(int key in dungeonsById.Keys)
		{
			Dungeon d = dungeonsById[key];

			b.AddPoint(new Vector2(d.x, d.y));
		}
		for(int i = 0; i < b.GetPointCount() - 1; i++)
		{
			float		 pos1 = b.GetLengthUpToPoint(i);
			float		 pos2 = b.GetLengthUpToPoint(i + 1);

			float		 adjustedPos1 = pos1 + dungeonMargin;
			float		 adjustedLength = pos2 - pos1 - dungeonMargin * 2;

			// Number of dots to add
			int			 count = (int)(adjustedLength / dotSeparation);
			
			// Actual dot separation to cover entire line
			float		 actualDotSeparation = adjustedLength / count;

			// Add dots
			for(int j = 0; j <= count; j++)
			{
				Vector2		 p = b.InterpolateAtLength(adjustedPos1 + j * actualDotSeparation);
				GameObject	 l = Instantiate(dotObject);
				l.SetActive(true);
				l.transform.SetParent(contentLines.transform, false);
				RectTransform r = l.GetComponent<RectTransform>();
				r.localScale = dotObject.transform.localScale;
				r.anchoredPosition = p;
			}
		}
	}

	public void UpdateContent(bool forceCreate = false)
	{
		CreateMapIconContent();

		// The in-place path is only tried for the playable map, when not forced and when the
		// snapshot holds as many dungeons as dungeonList.
		if(forceCreate == false && allDungeonsById.Count == dungeonList.Count && isBackgroundMap == false)
		{
			bool		 contentUpdate = false;

			// Lock states are recomputed before the comparison; any dungeon whose lock changes
			// gets its stars and icon refreshed right away.
			UpdateLockedDungeons();
			foreach(Dungeon d in dungeonList)
			{
				Dungeon		 oldDungeon = null;

				// A dungeon missing from the snapshot, or one whose position, sequence number or
				// friend changed, needs a full rebuild, since lines and avatars depend on those
				// values.
				if(allDungeonsById.TryGetValue(d.id, out oldDungeon) == false)
				{
					contentUpdate = true;
					break;
				}

				if(d.x != oldDungeon.x || d.y != oldDungeon.y || d.sequenceNumber != oldDungeon.sequenceNumber || d.friendId != oldDungeon.friendId)
				{
					contentUpdate = true;
					break;
				}

				// Update name
				GameObject		 go = null;

				// A name change alone is patched directly on the existing label text.
				if(d.name != oldDungeon.name && dungeonObjectById.TryGetValue(d.id, out go) == true)
				{
					go.transform.Find("Background/Text").GetComponent<Text>().text = d.name;
				}
				

				// Update stars
				if(contentUpdate == false)
				{
					UpdateDungeonStars(d);
				}
			}

			// Nothing structural changed, so only the scroll size is updated and no objects are
			// recreated.
			if(contentUpdate == false)
			{
				UpdateScrollSizes();
				
				return;
			}
		}

		CreateContent();
	}

	private void UpdateLockedDungeons()
	{
		if(isBackgroundMap == true)
		{
			return;
		}

		// Finds the highest sequence number among dungeons with a non-zero score; dungeons with
		// sequence number 0 are ignored.
		int		 lastWonSequenceNumber = -1;
		int		 firstAvailableSequenceNumber = -1;
		
		foreach(Dungeon d in dungeonList)
		{
			if(d.playerScore != 0 && d.sequenceNumber != 0 && lastWonSequenceNumber < d.sequenceNumber)
			{
				lastWonSequenceNumber = d.sequenceNumber;
			}
		}

		foreach(Dungeon d in dungeonList)
		{
			// The dungeon right after the last won one becomes playable. For example, with wins up
			// to 4 and a dungeon 5 present, 5 is available and 6 and above are locked.
			if(lastWonSequenceNumber != -1 && d.sequenceNumber == lastWonSequenceNumber + 1)
			{
				firstAvailableSequenceNumber = d.sequenceNumber;
			}
		}

		// With no next dungeon the last won one stays the limit. With no wins at all both values
		// are -1, and the next check clamps the limit to 1.
		if(firstAvailableSequenceNumber == -1)
		{
			firstAvailableSequenceNumber = lastWonSequenceNumber;
		}

		if(firstAvailableSequenceNumber < 1)
		{
			firstAvailableSequenceNumber = 1;
		}
		
		foreach(Dungeon d in dungeonList)
		{
			// Dungeons with sequence number 0, or at or below the limit, are unlocked; only
			// dungeons whose lock state changes are redrawn.
			bool		 locked = d.sequenceNumber > firstAvailableSequenceNumber;

			if(d.locked != locked)
			{
				d.locked = locked;
				UpdateDungeonStars(d);
			}
		}
	}

	public void CreateMapIconContent()
	{
		if (contentBackgroundIcons != null)
		{
			// Destroy takes effect at the end of the frame, so the old icons remain as children
			// until then.
			for (int i = 0; i < contentBackgroundIcons.transform.childCount; i++)
			{
				Destroy(contentBackgroundIcons.transform.GetChild(i).gameObject);
			}
		}

		// Reset before rebuilding so it only ever points at an alert image from the current set of
		// icons.
		blackMarketAlert = null;

		foreach (MapIcon m in mapIcons)
		{
			AddMapIcon(m);
		}
	}

	private void CreateContent()
	{
		int		 start = System.Environment.TickCount;

		// Build list of dungeons to show
		dungeonList = new List<Dungeon>();

		// Building for background: show special and event dungeons
		if(isBackgroundMap == true)
		{
			int		 eventMaxLevel = 0;

			// With no active event, the level is 0; EVENT dungeons are then excluded anyway by the
			// Dungeon.Event check below.
			userEventDungeonLevel = Dungeon.Event != null ? Dungeon.Event.dungeonLevel : 0;

			foreach(Dungeon d in Dungeon.List)
			{
				if(d.section == Dungeon.Section.EVENT && d.sequenceNumber > eventMaxLevel)
				{
					eventMaxLevel = d.sequenceNumber;
				}
			}

			// The player's event level is capped at the highest EVENT sequence number. For
			// example, a level of 7 with event dungeons up to 5 shows the dungeon with sequence
			// number 5.
			if(userEventDungeonLevel > eventMaxLevel)
			{
				userEventDungeonLevel = eventMaxLevel;
			}

			// Look through dungeons to see if there is a pending event section
			foreach(Dungeon d in Dungeon.List)
			{
				if(d.section == Dungeon.Section.SPECIAL || d.section == Dungeon.Section.SPECIAL_EVENT
				   || (d.section == Dungeon.Section.EVENT && Dungeon.Event != null && d.sequenceNumber == userEventDungeonLevel))
				{
					dungeonList.Add(d);
				}
			}
		}
		else
		{
			dungeonList = new List<Dungeon>();
			foreach(Dungeon d in Dungeon.List)
			{
				if(d.section == Dungeon.Section.NORMAL)
				{
					dungeonList.Add(d);
				}
			}
		}

		Debug.Log("Dungeons list:\n" + string.Join("\n", Dungeon.List.ConvertAll<string>(delegate(Dungeon n) { return n.ToString(); }).ToArray()));

		// Records the values this build used so that Update can detect later edits; separations
		// below 8 are recorded as 8.
		m_dotSeparation = dotSeparation;
		if(m_dotSeparation < 8)
		{
			m_dotSeparation = 8;
		}

		m_dungeonMargin = dungeonMargin;

		dungeonsById.Clear();
		allDungeonsById.Clear();

		for(int i = 0; i < contentDungeons.transform.childCount; i++)
		{
			Destroy(contentDungeons.transform.GetChild(i).gameObject);
		}

		for(int i = 0; i < contentLines.transform.childCount; i++)
		{
			Destroy(contentLines.transform.GetChild(i).gameObject);
		}

		foreach(Dungeon d in dungeonList)
		{
			allDungeonsById[d.id] = d.Copy();
		}

		// Drops the visibility cache, so LateUpdate rebuilds it from the new children on its next
		// call.
		cache = null;

		if(dungeonList.Count == 0 && isBackgroundMap == false)
		{
			Debug.LogWarning("No dungeons to show!");
		}

		playerDungeon = null;

		// Add players (friends and self)
		int			 playerMaxSequenceNumber = -1;

		foreach(Dungeon d in dungeonList)
		{
			if(d.friendId != 0)
			{
				Debug.Log("Adding friend " + d.friendName + " to map, zomon id " + d.friendZomonId);
				AddPlayerIcon(d.friendName, d.x, d.y, d.friendIsACorpse, d.friendZomonId);
			}

			// playerDungeon temporarily holds the highest-sequence dungeon with a score, and
			// playerMaxSequenceNumber records that sequence number.
			if(d.playerScore != 0 && d.sequenceNumber != 0)
			{
				if(playerDungeon == null || playerDungeon.sequenceNumber < d.sequenceNumber)
				{
					playerMaxSequenceNumber = d.sequenceNumber;
					playerDungeon = d;
				}
			}
		}

		// If this is a background map, these show at all time
		if(isBackgroundMap == true)
		{
			// The background map never locks its dungeons here, so each keeps the locked value it
			// already had.
			playerDungeon = null;
		}
		else
		{
			foreach(Dungeon d in dungeonList)
			{
				// If a dungeon follows the highest scored one, it becomes playerDungeon, the first
				// unplayed dungeon.
				if(playerMaxSequenceNumber != -1 && d.sequenceNumber == playerMaxSequenceNumber + 1)
				{
					playerDungeon = d;
				}
			}

			// Find first unplayed dungeon
			int		 firstAvailableSequenceNumber = -1;
			
			if(playerDungeon != null)
			{
				firstAvailableSequenceNumber = playerDungeon.sequenceNumber;
			}

			if(firstAvailableSequenceNumber < 1)
			{
				firstAvailableSequenceNumber = 1;
			}
	
			// Lock dungeons that can't be played yet
			foreach(Dungeon d in dungeonList)
			{
				if(isBackgroundMap == false)
				{
					// Everything after the first available sequence number is locked. Sequence
					// numbers 0 and 1 are never locked, so a new player can always start dungeon
					// 1.
					d.locked = d.sequenceNumber > 1 && d.sequenceNumber > firstAvailableSequenceNumber;
				}
			}
		}
		
		// Add dungeons
		foreach(Dungeon d in dungeonList)
		{
			AddDungeon(d);
		}

		UpdateScrollSizes();

		// Build time is measured with TickCount and logged only when it exceeds 250 ms.
		if(System.Environment.TickCount - start > 250)
		{
			Debug.Log("Map contents created in " + (System.Environment.TickCount - start) + " ms");
		}
	}

	private void UpdateScrollSizes()
	{
		maxY = 0;
		
		foreach(Dungeon d in dungeonList)
		{
			// Only unlocked dungeons count, so the scrollable area ends near the furthest dungeon
			// the player can reach.
			if(d.y > maxY && d.locked == false)
				{
				maxY = d.y;
			}
		}
		
		if(isBackgroundMap == false)
		{
			// The content is sized to maxY plus 600; for example, unlocked dungeons at y 200 and
			// 1400 give a height of 2000. The scroll is only re-run when that height changes.
			if((canvasContent.rect.height) != maxY + 600)
			{
				canvasContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, maxY + 600);
			
				StartCoroutine(ScrollToNextDungeon());
			}
		}
	}

	private void HandleBlackMarketShop()
	{
		Message		 msg = new GetSpecialShop();
		
		// On failure a "Black Market closed" dialog is shown and the handler returns true; on
		// success the shop screen opens.
		msg.MessageFailed += delegate(string error)
		{
			Zomon.Popup.ShowMessageDialog("Black Market closed", "Try later, please!");
			return true;
		};
		msg.MessageSent += delegate()
		{
			Zomon.Instance.ShowBlackMarketShop();
		};
		msg.Send();
	}

	/////////////////
	// CACHE
	///////////////
	// Scrolling content is really slow because the number or texts and images in the scrolling
	// areas is really high. As a solution, when LateUpdate is called, we'll make visible only
	// the parts that are either within the visible area or near-to-be visible, while hiding
	// the other parts.
	// To make this faster, we'll keep a cached list of both the visiblity of the objects and
	// the position of the objects, to avoid having to calculate positions every time a LateUpdate
	// is called.
	class CachedObject
	{
		public float		maxY;
		public float		minY;
		public GameObject	gameObject;
		public bool			active;
	}

	private List<CachedObject>	cache;

	/// <summary>
	/// Records one entry for each direct child of content that is a RectTransform. For example, a
	/// child anchored at y 500 with a centred rect 100 high spans 450 to 550.
	/// </summary>
	private void AddToCache(List<CachedObject> list, Transform content)
	{
		for (int i = 0; i < content.childCount; i++)
		{
			RectTransform		 b = content.GetChild(i) as RectTransform;

			// There may be other things inside a content source, so ignore them too
			if(b == null)
			{
				continue;
			}

			if(b.gameObject == null)
			{
				continue;
			}

			CachedObject		 c = new CachedObject();

			c.gameObject = b.gameObject;
			c.minY = b.anchoredPosition.y + b.rect.yMin;
			c.maxY = b.anchoredPosition.y + b.rect.yMax;
			// Starts from the child's current active state, so HideContentOutsideRange only calls
			// SetActive when visibility actually changes.
			c.active = b.gameObject.activeSelf;
			list.Add(c);
		}
	}

	private void CreateVisibilityCache()
	{
		cache = new List<CachedObject>();

		AddToCache(cache, contentLines.transform);
		AddToCache(cache, contentDungeons.transform);

		if(contentBackgroundIcons != null)
		{
			AddToCache(cache, contentBackgroundIcons.transform);
		}

		// Sort by minY
		cache.Sort(delegate(CachedObject a, CachedObject b)
		           {
			return a.minY.CompareTo(b.minY);
		});
	}
	
	/// <summary>
	/// Shows entries whose extent overlaps the band from minY to maxY and hides the rest, touching
	/// only objects whose state changes.
	/// </summary>
	void HideContentOutsideRange(float minY, float maxY)
	{
		if(cache == null)
		{
			CreateVisibilityCache();
		}

		List<CachedObject>	 toRemoveCache = null;

		foreach(CachedObject c in cache)
		{
			bool		 visible = c.maxY >= minY && c.minY <= maxY;

			if(c.active != visible)
			{
				c.active = visible;
				// Objects destroyed by a rebuild compare equal to null under Unity, so they are
				// dropped from the cache instead of being toggled.
				if(c.gameObject == null)
				{
					if(toRemoveCache == null)
					{
						toRemoveCache = new List<CachedObject>();
					}
					toRemoveCache.Add(c);
				}
				else
				{
					c.gameObject.SetActive(c.active);
				}
			}
		}

		// Removal happens after the loop because the list cannot be modified while it is being
		// enumerated.
		if(toRemoveCache != null)
		{
			foreach(CachedObject c in toRemoveCache)
			{
				cache.Remove(c);
			}
		}
	}
	/////////////////
	// END OF CACHE
	///////////////

	float lastRatio = 0;

	void LateUpdate()
	{
		// If this is a normal map, use the visibility cache so content outside screen bounds is not visible
		if(isBackgroundMap == false)
		{
			float		 currentY = -canvasContent.anchoredPosition.y;
			// Visible height in content units, assuming a width of 665; for example, a 1080×1920
			// screen gives 665 × 1920 / 1080 ≈ 1182.2.
			float		 height = (665 * Screen.height) / Screen.width;
			// With currentY 0 and both margins at 146, minVisibleY is 665 + 591.1 - 146 = 1110.1
			// and maxVisibleY is 665 - 591.1 + 146 = 219.9.
			float		 minVisibleY = currentY + 665 + height / 2 - topMargin;
			float		 maxVisibleY = currentY + 665 - height / 2 + bottomMargin;

			// The smaller value is passed as the lower bound, so the example above shows objects
			// between 219.9 and 1110.1.
			HideContentOutsideRange(maxVisibleY, minVisibleY);
		}
		// If this is a background map, scroll it vertically to make to background elements (fog and shadows) show belloow the main menu buttons
		else
		{
			float		 ratio = (float)Screen.width / Screen.height;
			// For example, a 1080×1920 screen gives a ratio of 0.5625 and a lerp of 0.0625, so the
			// panel is 960 + 2048 × 0.0625 = 1088 high and sits at y = -546 - 1408 × 0.0625 =
			// -634.
			float		 lerp = 0.625f - ratio;

			// The panel is only resized when the aspect ratio changes, not on every frame.
			if(ratio != lastRatio)
			{
				lastRatio = ratio;
				canvasPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, baseHeight + ratioHeight * lerp);
				canvasPanel.anchoredPosition = new Vector3(0, -basePos - ratioPos * lerp, 0);
			}
		}
	}

	private IEnumerator ScrollToNextDungeon()
	{
		if(lockCurrentScrollPosition == false)
		{
			// Waits one frame so the ScrollRect sees the new content size before jumping; a
			// normalized position of 1 is the top of the scroll range.
			yield return null;
			scroller.verticalNormalizedPosition = 1f;
		}
	}

	/// <summary>
	/// Finds the dungeon object by its name and returns null when no child matches.
	/// </summary>
	public GameObject GetDungeon(int id)
	{
		string		 s = "dungeon_" + id;
		for (int i = 0; i < contentDungeons.transform.childCount; i++)
		{
			Transform		 d = contentDungeons.transform.GetChild(i);
			GameObject d2 = d.gameObject;
			if (d2.name == s)
			{
				return d2;
			}
		}
		return null;
	}
}
