/*
 * Shows one creature in a 3D viewer with a stats overlay, and lets the player spin, raise and
 * pinch-zoom the scenery that holds the figure. OnEnable fills the overlay and turns on the
 * scenery and effects for the creature's first type. Stats come from the instance when one is set,
 * and from the creature's base values otherwise. LoadFigure clears the container, asks the figure
 * manager for the model and hands the copy to ZoomTo, which picks a starting zoom from the mesh
 * height. The drag callbacks and the pinch handling in Update share currentZoom and currentHeight
 * and both move the scenery through UpdateSceneryPosition.
 */
using UnityEngine;

//==============================================================================
public class FigureViewer : MonoBehaviour
{
	public RectTransform overlay;
	public RectTransform overlayHidden;
	public Transform scenery;
	public Transform fixedFX;
	public Transform figureContainer;

	/// <summary>
	/// OnBeginDrag turns both axes back on, and OnDrag turns one off once the drag is locked, so
	/// each drag sticks to a single axis.
	/// </summary>
	[HideInInspector] bool dragHorizontal = true;
	[HideInInspector] bool dragVertical = true;

	[HideInInspector] public Creature   creature;
	[HideInInspector] public CreatureInstance instance;
	[HideInInspector] public bool       teamSelectionMode;
	[HideInInspector] public bool		figureCapturedInEventBattle;
	
	bool		dragging;
	/// <summary>
	/// Pointer position and scenery angles when the drag began; OnDrag measures from these, so
	/// rotation is an offset from the start and does not build up frame by frame.
	/// </summary>
	Vector3		dragFrom;
	Vector3		dragBaseAngles;
	float		dragDistance;
	bool		dragLocked;
	/// <summary>
	/// Set when a pinch starts and cleared only once no fingers are down, so lifting the fingers
	/// after a pinch does not toggle the overlay in OnTouch.
	/// </summary>
	bool		ignoreNextTouch;
	int			dragPointerId;

	[Header("Figure metrics")]
	public float minFigureHeight = 2.150434f; // at this height, minimum zoom
	public float maxFigureHeight = 1.218404f; // at this height, maximum zoom
	public float minFigureY		 = -0.75f;	  // Y at minimum zoom
	public float maxFigureY 	 = 0.15f;	  // Y at maximum zoom
	public float minFigureZ;                  // Z at minimum zoom
	public float maxFigureZ 	 = 0.3f;      // Z at maximum zoom
	/// <summary>
	/// UpdateSceneryPosition divides by maxZoom - minZoom, so the two must differ.
	/// </summary>
	public float minZoom = 0f;                // minimum zoom value
	public float maxZoom = 1f;                // maximum zoom value
	public float maxHeightDrag	 = 0.15f;	  // max distance the figure can be dragged up/down with Y drag
	
	float currentZoom = 0;
	/// <summary>
	/// Vertical drag offset, kept in the range -1 to 1 by OnDrag; ZoomTo resets it to 0.
	/// </summary>
	float currentHeight = 0.5f;

	// Zooming
	bool zoomDragging = false;
	float zoomDraggingFrom;
	float dragFromHeight;
	float dragFromZoom;
	/// <summary>
	/// Lower bound on the finger distance in Update (the upper bound is 1024), so the pinch ratio
	/// never divides by a tiny starting distance.
	/// </summary>
	public float minPinchDistance = 50;
	public float zoomSpeed = 0.025f;
	
	//------------------------------------------------------------------------------
	void OnEnable()
	{
		// Without an overlay assigned, the whole setup is skipped.
		if (overlay == null) return;

		// With no creature, the full overlay is hidden and only the hidden-state overlay is shown.
		if (creature == null)
		{
			Debug.LogError("Figure viewer called with no creature to show");
			overlay.gameObject.SetActive(false);
			overlayHidden.gameObject.SetActive(true);
			return;
		}

		overlayHidden.gameObject.SetActive(false);
		
		// An instance with id 0 counts as a preview, and a preview gets no XP bar.
		var isPreview = instance != null && instance.id == 0;
		
		overlay.GetComponent<AutoHide>().Show();

		// Only the first type drives the visuals; each group has five children and only the one
		// matching this type is turned on.
		Creature.Type type = creature.firstType;

		Transform trans = overlay.transform;
		trans.Find("Top/WATER").gameObject.SetActive(type == Creature.Type.WATER);
		trans.Find("Top/AIR").gameObject.SetActive(type == Creature.Type.AIR);
		trans.Find("Top/DARKNESS").gameObject.SetActive(type == Creature.Type.DARKNESS);
		trans.Find("Top/FIRE").gameObject.SetActive(type == Creature.Type.FIRE);
		trans.Find("Top/EARTH").gameObject.SetActive(type == Creature.Type.EARTH);
		
		trans.Find("Bottom/WATER").gameObject.SetActive(type == Creature.Type.WATER);
		trans.Find("Bottom/AIR").gameObject.SetActive(type == Creature.Type.AIR);
		trans.Find("Bottom/DARKNESS").gameObject.SetActive(type == Creature.Type.DARKNESS);
		trans.Find("Bottom/FIRE").gameObject.SetActive(type == Creature.Type.FIRE);
		trans.Find("Bottom/EARTH").gameObject.SetActive(type == Creature.Type.EARTH);
		
		scenery.Find("Earth").gameObject.SetActive(type == Creature.Type.EARTH);
		scenery.Find("Fire").gameObject.SetActive(type == Creature.Type.FIRE);
		scenery.Find("Air").gameObject.SetActive(type == Creature.Type.AIR);
		scenery.Find("Water").gameObject.SetActive(type == Creature.Type.WATER);
		scenery.Find("Darkness").gameObject.SetActive(type == Creature.Type.DARKNESS);

		fixedFX.Find("Earth").gameObject.SetActive(type == Creature.Type.EARTH);
		fixedFX.Find("Fire").gameObject.SetActive(type == Creature.Type.FIRE);
		fixedFX.Find("Air").gameObject.SetActive(type == Creature.Type.AIR);
		fixedFX.Find("Water").gameObject.SetActive(type == Creature.Type.WATER);
		fixedFX.Find("Darkness").gameObject.SetActive(type == Creature.Type.DARKNESS);

		// Status bar
		if (instance != null)
		{
			// The "n0" format shows whole numbers with group separators and no decimals.
			trans.Find("Bottom/HP")		  .GetComponent<UnityEngine.UI.Text>().text = instance.health.ToString("n0");
			trans.Find("Bottom/Atk")	  .GetComponent<UnityEngine.UI.Text>().text = instance.attack.ToString("n0");
			trans.Find("Bottom/Def")	  .GetComponent<UnityEngine.UI.Text>().text = instance.defense.ToString("n0");
			trans.Find("Bottom/Cri")	  .GetComponent<UnityEngine.UI.Text>().text = instance.critical.ToString("n0");
			trans.Find("Bottom/Eva")	  .GetComponent<UnityEngine.UI.Text>().text = instance.evade.ToString("n0");
			trans.Find("Bottom/Cost")	  .GetComponent<UnityEngine.UI.Text>().text = instance.teamCost.ToString("n0");
			trans.Find("Bottom/Level")	  .GetComponent<UnityEngine.UI.Text>().text = instance.level.ToString("n0") + "/" + instance.levelLimit.ToString("n0");

			trans.Find("Bottom/XPBar").gameObject.SetActive(!isPreview);
			if (!isPreview) {
				// XP fraction is spent / (spent + price of next level): 30 spent with 70 to go
				// gives 0.3, a mask 126 wide out of 420. A next-level price of 0 shows a full bar
				// and avoids dividing by zero.
				var amount = instance.nextLevelPrice > 0 ? (float)instance.currentLevelExpended / (float)(instance.currentLevelExpended + instance.nextLevelPrice) : 1;
				trans.Find("Bottom/XPBar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors (RectTransform.Axis.Horizontal, amount * 420);
			}
			trans.Find("Bottom/Action Skill Charges") .GetComponent<UnityEngine.UI.Text>().text = instance.skillBar.ToString("n0") + " Charges";
			
			for (int k=1; k<=4; k++) {
				// Slots are named 1 to 4 in the hierarchy but indexed 0 to 3 in EngravedRunes.
				RuneInstance runeInstance = instance.EngravedRunes[k-1];
				
				TimedTextRotator textRotator = trans.Find("Bottom/Rune " + k + "/Stats").GetComponentsInChildren<TimedTextRotator>(true)[0];
				UnityEngine.UI.Image runeIconImage = trans.Find("Bottom/Rune " + k + "/Rune").GetComponentsInChildren<UnityEngine.UI.Image>(true)[0];
				if (textRotator == null) {
					Debug.LogError("Rune " + k + " has no text rotator");
					continue;
				}
				var texts = textRotator.rotatingTexts;
				// The rotator's list is cleared and rebuilt on every enable, so texts from the
				// previous creature never carry over.
				texts.Clear();
				
				// An empty slot, or one whose rune is missing, shows "EMPTY" and hides the icon.
				if (runeInstance == null || runeInstance.rune == null) {
					texts.Add("EMPTY");
					if (runeIconImage != null) {
						runeIconImage.gameObject.SetActive(false);
					}
				} else {
					var statString = runeInstance.rune.GetPrimaryStatString();
					var secondaryString = runeInstance.rune.GetSecondaryStatString();
					
					// Only non-empty stat strings are added, so a rune with no stats leaves the
					// list empty.
					if (!string.IsNullOrEmpty(statString))
						texts.Add(statString);
					if (!string.IsNullOrEmpty(secondaryString))
						texts.Add(secondaryString);
					
					if (runeIconImage != null) {
						runeIconImage.gameObject.SetActive(true);
						runeIconImage.sprite = SpriteLibrary.GetSprite("runes", runeInstance.rune.icon);
					}
				}
				
				// Reset is called only after the list has been rebuilt.
				textRotator.Reset();
			}
		} else {
			// Without an instance, the panel shows base stats at level 1, with no XP bar, no
			// charges and every rune slot shown as empty.
			trans.Find("Bottom/HP")		  .GetComponent<UnityEngine.UI.Text>().text = creature.baseHealth.ToString("n0");
			trans.Find("Bottom/Atk")	  .GetComponent<UnityEngine.UI.Text>().text = creature.baseAttack.ToString("n0");
			trans.Find("Bottom/Def")	  .GetComponent<UnityEngine.UI.Text>().text = creature.baseDefense.ToString("n0");
			trans.Find("Bottom/Cri")	  .GetComponent<UnityEngine.UI.Text>().text = creature.baseCritical.ToString("n0");
			trans.Find("Bottom/Eva")	  .GetComponent<UnityEngine.UI.Text>().text = creature.baseEvade.ToString("n0");
			trans.Find("Bottom/Cost")	  .GetComponent<UnityEngine.UI.Text>().text = creature.teamCost.ToString("n0");
			trans.Find("Bottom/Level")	  .GetComponent<UnityEngine.UI.Text>().text = 1.ToString("n0");

			trans.Find("Bottom/XPBar")   .gameObject.SetActive(false);
			trans.Find("Bottom/Action Skill Charges") .GetComponent<UnityEngine.UI.Text>().text = string.Empty;
			
			for (int k=1; k<=4; k++) {
				TimedTextRotator textRotator = trans.Find("Bottom/Rune " + k + "/Stats") .GetComponentsInChildren<TimedTextRotator>(true)[0];
				UnityEngine.UI.Image runeIconImage = trans.Find("Bottom/Rune " + k + "/Rune") .GetComponentsInChildren<UnityEngine.UI.Image>(true)[0];
				if (textRotator == null) {
					Debug.LogError("Rune " + k + " has no text rotator");
					continue;
				}
				var texts = textRotator.rotatingTexts;
				texts.Clear();
				
				texts.Add("EMPTY");
				
				textRotator.Reset();
				runeIconImage.gameObject.SetActive(false);
			}
		}
		
		// Team selection mode swaps the stats panel for the button.
		trans.Find("Bottom").gameObject.SetActive(!teamSelectionMode);
		trans.Find("Button").gameObject.SetActive(teamSelectionMode);
		trans.Find("Top/Label").GetComponent<UnityEngine.UI.Text>().text = creature.name;
		trans.Find("Bottom/Leader Skill Title").GetComponent<UnityEngine.UI.Text>().text = "Leader Skill: " + creature.leaderSkillName;
		trans.Find("Bottom/Leader Skill Description").GetComponent<UnityEngine.UI.Text>().text = creature.leaderSkillDescription;
		trans.Find("Bottom/Action Skill Title").GetComponent<UnityEngine.UI.Text>().text = "Action Skill: " + creature.skillName;
		trans.Find("Bottom/Action Skill Description").GetComponent<UnityEngine.UI.Text>().text = creature.skillDescription;

		CreatureIconBuilder.Update(trans.Find("Bottom/Creature").gameObject, creature);
	}
	
	//------------------------------------------------------------------------------
	void OnDisable()
	{
		// OnEnable reads teamSelectionMode, and BackButtonPressed reads
		// figureCapturedInEventBattle. Clearing both here means a caller must set them again
		// before the viewer is next enabled.
		teamSelectionMode = false;
		figureCapturedInEventBattle = false;

		// Start the menu in the hidden state
		if (overlayHidden != null)
			overlayHidden.gameObject.SetActive(false);
	}

	//------------------------------------------------------------------------------
	public void OnBeginDrag(UnityEngine.EventSystems.BaseEventData e)
	{
		dragFrom = (e as UnityEngine.EventSystems.PointerEventData).position;
		dragBaseAngles = scenery.transform.localEulerAngles;
		dragLocked = false;
		dragHorizontal = true;
		dragVertical = true;
		dragPointerId = (e as UnityEngine.EventSystems.PointerEventData).pointerId;
		// Vertical drag moves away from the height at the start of the drag, not from zero.
		dragFromHeight = currentHeight;
		dragging = true;
	}
	
	//------------------------------------------------------------------------------
	public void OnDrag(UnityEngine.EventSystems.BaseEventData e)
	{
		// Only single finger drags are handled
		if (dragging && !zoomDragging && (e as UnityEngine.EventSystems.PointerEventData).pointerId == dragPointerId && Input.touchCount == 1)
		{
			float dx = (e as UnityEngine.EventSystems.PointerEventData).position.x - dragFrom.x;
			float dy = (e as UnityEngine.EventSystems.PointerEventData).position.y - dragFrom.y;

			if (dragHorizontal)
			{
				// One pixel is one degree around Z, so dragging 90 pixels right turns the scenery
				// to its starting Z angle minus 90.
				scenery.transform.localEulerAngles = new Vector3(scenery.transform.localEulerAngles.x, scenery.transform.localEulerAngles.y, dragBaseAngles.z - dx);
			}

			if (dragVertical)
			{				
				// Each pixel moves the height by 0.005, so 200 pixels up raises it by 1, clamped
				// to the range -1 to 1.
				currentHeight = Mathf.Clamp(dragFromHeight + dy * 0.005f, -1, 1);
				UpdateSceneryPosition(currentZoom, currentHeight);
			}
			
			// Until the locking step, both axes move. Once |dx| + |dy| passes 10 pixels, the
			// larger axis wins: dx 8 and dy 4 give 12, so vertical is turned off, and the small
			// height change already applied stays.
			if (!dragLocked && Mathf.Abs(dx) + Mathf.Abs(dy) > 10)
			{
				dragLocked = true;
				if (Mathf.Abs(dx) > Mathf.Abs(dy))
					dragVertical = false;
				else
					dragHorizontal = false;
			}
		}
	}
	
	//------------------------------------------------------------------------------
	public void OnEndDrag(UnityEngine.EventSystems.BaseEventData e)
	{
		dragging = false;
	}
	
	//------------------------------------------------------------------------------
	public void OnTouch(UnityEngine.EventSystems.BaseEventData e)
	{
		// make sure it's not the end of a drag
		if (dragging || zoomDragging || ignoreNextTouch)
			return;
	
		// A tap swaps between the full overlay and the hidden-state overlay.
		if (overlay.GetComponent<AutoHide>().IsVisible())
		{
			overlay.GetComponent<AutoHide>().Hide();
			overlayHidden.gameObject.SetActive(true);
		}
		else 
		{
			overlay.GetComponent<AutoHide>().Show();
			overlayHidden.gameObject.SetActive(false);
		}
	}
	
	//------------------------------------------------------------------------------
	public void LoadFigure(FigureManager.FigureLoadedCallback callback = null)
	{		
		// Destroy is deferred until the end of the frame, so childCount stays the same while this
		// loop walks the children by index.
		for(int i=0; i<figureContainer.childCount; i++)
			GameObject.Destroy(figureContainer.GetChild(i).gameObject);

		// Evolution 0 is requested when there is no instance.
		Zomon.FigureManager.LoadFigure
		(
		 creature.model,
		 creature.bundle,
		 (instance == null ? 0 : instance.evolution),
		 delegate(GameObject figure)
		 {
			 // The load may finish after the viewer has closed, so the figure is only created if
			 // the viewer is still loaded. The callback gets the loaded figure, not the copy
			 // placed in the container.
			 if (Zomon.Instance.FigureViewerLoaded())
			 {
				 var instantiatedFigure = Instantiate(figure) as GameObject;
				 instantiatedFigure.transform.SetParent(figureContainer.transform, false);
				 ZoomTo(instantiatedFigure);
				 
				 if (callback != null)
					 callback(figure);
			 }
		 });
	}
	
	//------------------------------------------------------------------------------
	public void BackButtonPressed()
	{
		// On the gacha screen the gacha screen handles back. After a battle, the battle result is
		// settled instead of going back; the boss flag passed is true only for a boss that is not
		// a semi-boss.
		if (Zomon.CurrentScreen == Zomon.Screen.GACHA)
		{
			Zomon.GachaScreen.BackButtonPressed();
		}
		else if (Zomon.PreviousScreen == Zomon.Screen.BATTLE)
		{
			if (Dungeon.Info.battleType == DungeonInfo.BattleType.EVENT)
				Zomon.Instance.EventBattleFinished();
			else if (Dungeon.Info.battleWon)
				Zomon.Instance.DungeonBattleWon(Dungeon.Info.battleBlock, Dungeon.Info.battlePrize, Dungeon.Info.battleIsBoss && !Dungeon.Info.battleIsSemiBoss);
			else
				Zomon.Instance.DungeonBattleLost(Dungeon.Info.battleBlock);
		}
		else {
			Zomon.Instance.Back();
			// A figure captured in an event battle also ends that event battle after going back,
			// and the flag is cleared so this happens only once.
			if (figureCapturedInEventBattle) {
				Zomon.Instance.EventBattleFinished();
				figureCapturedInEventBattle = false;
			}
		}
	}

	//------------------------------------------------------------------------------
	public void ZoomTo(GameObject figure)
	{
		bool first = true;
		var bounds = new Bounds();
		// Merges the bounds of every mesh renderer, including inactive children, into one box that
		// gives the figure's height.
		foreach(MeshRenderer mr in figure.GetComponentsInChildren<MeshRenderer>(true))
		{
			if (first)
			{
				bounds = mr.bounds;
				first = false;
			}
			else
			{
				bounds.Encapsulate(mr.bounds);
			}
		}
		
		// If first is still true, no mesh was found, and the scenery is left where it was.
		if (first)
		{
			Debug.LogError("Trying to zoom to invalid figure (no meshes in " + figure.name + ")");
			return;
		}

		float height = bounds.max.y - bounds.min.y;
		
		float zoom = Mathf.Clamp((height - minFigureHeight)/(maxFigureHeight - minFigureHeight), minZoom, maxZoom);
		
		// Rotation and height are reset so each new figure starts facing forward at the base
		// height.
		scenery.transform.localEulerAngles = Vector3.zero;
		
		currentZoom = zoom;
		currentHeight = 0;
		
		UpdateSceneryPosition(currentZoom, currentHeight);
	}

	//------------------------------------------------------------------------------
	void UpdateSceneryPosition(float zoom, float height)
	{
		float zoomCapped = Mathf.Clamp(zoom, minZoom, maxZoom);
		// Height only pulls the scenery back in proportion to zoom: at zoom 0.5 with height 1, the
		// pullback is 0.5 and Z moves by 0.5 * 0.15 = 0.075. At minimum zoom there is no pullback.
		float heightPullback = Mathf.Lerp(0, height, (zoomCapped - minZoom) / (maxZoom - minZoom));

		Vector3 rotation = scenery.transform.localEulerAngles;

		// Y and Z blend between their min and max values, using the capped zoom as the weight.
		scenery.transform.localPosition = new Vector3(scenery.transform.localPosition.x,
		                                              minFigureY * (1-zoomCapped) + maxFigureY * zoomCapped,
		                                              minFigureZ * (1-zoomCapped) + maxFigureZ * zoomCapped + heightPullback * maxHeightDrag);
		
		scenery.transform.localEulerAngles = rotation;
	}

	//------------------------------------------------------------------------------
	void Update()
	{
		// fixedFX follows the scenery's Y and Z but not its rotation, so these effects do not spin
		// with a horizontal drag.
		fixedFX.localPosition = new Vector3(fixedFX.localPosition.x, scenery.localPosition.y, scenery.localPosition.z);
		
		if (Input.touchCount >= 2)
		{
			Vector2 pointA = Input.GetTouch (0).position;
			Vector2 pointB = Input.GetTouch (1).position;
			
			float curDistance = Vector2.Distance(pointA, pointB);
			curDistance = Mathf.Clamp(curDistance, minPinchDistance, 1024);
			
			// The first frame of a pinch cancels any single-finger drag and records the starting
			// distance and zoom.
			if (!zoomDragging)
			{
				ignoreNextTouch = true;
				dragging = false;
				zoomDragging = true;
				zoomDraggingFrom = curDistance;
				dragFromZoom = currentZoom;
			}
			else
			{
				// Zoom changes by the change in distance ratio times zoomSpeed: going from 200 to
				// 300 pixels gives 0.5 * 0.025 = 0.0125 added to the starting zoom.
				float newZoom = dragFromZoom + (curDistance / zoomDraggingFrom - 1)*zoomSpeed;
				currentZoom = Mathf.Clamp(newZoom, minZoom, maxZoom);
				UpdateSceneryPosition(currentZoom, currentHeight);
			}
		}
		else
		{
			// Dropping below two touches ends the pinch, but taps stay ignored until every finger
			// has lifted.
			if (zoomDragging)
			{
				zoomDragging = false;
			}
			
			if (Input.touchCount == 0)
				ignoreNextTouch = false;
		}
	}
}
