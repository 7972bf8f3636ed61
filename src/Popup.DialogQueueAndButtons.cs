/*
 * Runs a queue of popup dialogs. Each dialog is a descriptor whose objectName selects a child of
 * FrameRoot/Frame to show. ShowDialog enqueues a descriptor, or a LoadPendingDialog wrapper for
 * remotely fetched content, and starts ShowNextDialog only when the popup is inactive. Otherwise
 * the next dialog waits until LeaveAnimationFinished dequeues it. ShowNextDialog lays out the
 * frame and calls the dialog's Show, Update and DidAppear hooks, and Update keeps calling the
 * current dialog every frame. Button handlers first apply popup-level routing by dialog type, then
 * fall back to the dialog's own handler, and hide the popup when that handler returns false.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public partial class Popup : PopupController
{
	/// <summary>
	/// Describes one dialog: which frame child to show, its size and vertical offset, its
	/// background choice, the button events, and the lifecycle hooks that the Popup calls in order:
	/// Show, Update, DidAppear, Update every frame, then WasClosed after the leave animation.
	/// </summary>
	public class Dialog
	{
		/// <summary>
		/// Must equal the name of a direct child of Frame; ShowDialog logs an error and drops the
		/// dialog when no such child exists.
		/// </summary>
		public string objectName;
		/// <summary>
		/// ShowNextDialog moves FrameRoot down by this amount because it negates the value.
		/// </summary>
		public float offsetY = 0.0f;
		/// <summary>
		/// Popup.Update compares this against the last applied height every frame, so a dialog may
		/// change it while it is showing and the frame resizes.
		/// </summary>
		public float height  = 700.0f;
		public float width   = 775.0f;
		/// <summary>
		/// 1 shows "Background", 2 shows "Background PVP", and 0 hides both and the detail layer.
		/// </summary>
		public int background = 1;
		/// <summary>
		/// Takes effect only when background is above 0.
		/// </summary>
		public bool backgroundDetail = true;
		
		/// <summary>
		/// Raised by the default button handlers; when nothing is subscribed those handlers return
		/// false and the Popup hides itself.
		/// </summary>
		public event System.Action left;
		public event System.Action right;
		public event System.Action extra;
		public event System.Action close;
		
		/// <summary>
		/// Raised through WasClosed after the leave animation; Popup.Hide(callback) adds its
		/// callback here so it runs once the popup is gone.
		/// </summary>
		public event System.Action Closed;

		/// <summary>
		/// Called once before the dialog object is activated; Update runs right after Show and then
		/// on every frame while the dialog is current.
		/// </summary>
		public virtual void Show (Transform dialog) { }
		public virtual void Update (Transform dialog) { }
		
		/// <summary>
		/// Runs after the popup's Show; overrides that do not call base skip the pop-up sound.
		/// </summary>
		public virtual void DidAppear(Transform dialog)
		{
			Zomon.PlayFX (AudioPlayer.FX.POP_UP);
		}
		
		public virtual void WasClosed()
		{
			CallCloseHandlers();
		}
		
		/// <summary>
		/// Field-like events can only be invoked from the declaring class, so derived dialogs that
		/// override WasClosed raise Closed through this method.
		/// </summary>
		protected void CallCloseHandlers()
		{
			if (Closed != null)
				Closed();
		}
		
		/// <summary>
		/// Iterates a snapshot from GetInvocationList, which allows unsubscribing during the loop;
		/// afterwards Closed is null.
		/// </summary>
		public void RemoveCloseEventHandlers()
		{
			if (Closed != null)
			{
				foreach( System.Action call in Closed.GetInvocationList() )
				{
					Closed -= call;
				}
			}
		}
		
		/// <summary>
		/// Returning true keeps the popup open; false makes Popup.LeftButtonPressed hide it.
		/// </summary>
		public virtual bool LeftButtonPressed()
		{
			if (left != null) {
				left ();
				return true;
			}
			return false;
		}
		
		public virtual bool RightButtonPressed()
		{
			if (right != null) {
				right ();
				return true;
			}
			return false;
		}
		
		public virtual bool ExtraButtonPressed()
		{
			if (extra != null) {
				extra ();
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Always returns false, even after running the close handler, so the X button hides the
		/// popup unless a subclass overrides this.
		/// </summary>
		public virtual bool CloseButtonPressed()
		{
			if (close != null) {
				close ();
			}
			return false;
		}
		
		/// <summary>
		/// Default false means any custom button closes the popup.
		/// </summary>
		public virtual bool CustomButtonPressed(string name)
		{
			return false;
		}
	}
	
	/// <summary>
	/// Resolved lazily and cached; if the path is missing the result stays null and the lookup
	/// repeats on each access.
	/// </summary>
	public RectTransform frame
	{
		get
		{
			if (m_frame == null)
			{
				m_frame = this.gameObject.transform.FindChild("FrameRoot/Frame") as RectTransform;
			}
			return m_frame;
		}
	}
	
	/// <summary>
	/// Parent of Frame; ShowNextDialog repositions it by the dialog's offsetY.
	/// </summary>
	private RectTransform frameRoot
	{
		get
		{
			if (m_frameRoot == null)
			{
				m_frameRoot = this.gameObject.transform.FindChild("FrameRoot") as RectTransform;
			}
			return m_frameRoot;
		}
	}
	
	private class FacebookOrGuestDialog : Dialog
	{
		public FacebookOrGuestDialog ()
		{
			objectName = "FacebookOrGuest";
			height = 1000.0f;
		}
	}
	
	/// <summary>
	/// Shows a connection wait state: the close button is hidden and the right button never closes
	/// the popup.
	/// </summary>
	private class ConnectingDialog : Dialog
	{	
		private float elapsedTime;
		
		public ConnectingDialog ()
		{
			objectName = "Connecting";
		}
		
		/// <summary>
		/// Does not call base, so no pop-up sound plays; elapsedTime restarts each time the dialog
		/// appears.
		/// </summary>
		public override void DidAppear (Transform dialog)
		{
			dialog.Find("Close Button").gameObject.SetActive(false);
			elapsedTime = 0.0f;
		}

		public override void WasClosed()
		{
			CallCloseHandlers();
		}


		public override bool RightButtonPressed ()
		{
			return true;
		}
		
		/// <summary>
		/// Accumulates the frame time for as long as this dialog is current.
		/// </summary>
		public override void Update (Transform dialog)
		{
			elapsedTime += Time.deltaTime;
		}
	}
	
	private class ConfirmLogoutDialog : Dialog
	{
		public ConfirmLogoutDialog ()
		{
			objectName = "ConfirmLogout";
			height = 730.0f;
			width = 920.0f;
		}
		
		/// <summary>
		/// Only the exact stored value "guest" selects the warning; a missing key reads as an empty
		/// string and gets the synchronisation message.
		/// </summary>
		public override void Show (Transform dialog)
		{
			string message;
			string connection = PlayerPrefs.GetString("connection");
			
			if (connection == "guest") {
				message = "WARNING! If you log out without being connected to Facebook, your progress will be lost!";
			} else {
				message = "If you log in again with Facebook your progress will be synchronized again.";
			}

			dialog.Find("Layout/Panel/Description").GetComponent<Text>().text = message;
		}
	}
	
	/// <summary>
	/// Reuses the "Loading" object; with a null text the label keeps whatever it showed last time.
	/// </summary>
	private class LoadingDialog : Dialog
	{
		private string loadingText;
		
		public LoadingDialog (string loadingText)
		{
			objectName = "Loading";
			this.loadingText = loadingText;
		}
		
		public override void Show (Transform dialog)
		{
			// Sets static text
			if (loadingText != null) {
				dialog.Find ("Text").GetComponent<Text> ().text = loadingText;
			}
		}
	}
	
	/// <summary>
	/// Message box with up to three buttons; a third label widens it from 740 to 960 so three
	/// buttons fit.
	/// </summary>
	public class MessageDialog : Dialog
	{
		public string title, description, label, label2, label3;
		private RectTransform[] button = new RectTransform[3];
		private GameObject rotatingIcon;
		
		public MessageDialog (string _title, string _description, string _label = null, string _label2 = null, string _label3 = null)
		{
			objectName = "Message";
			title = _title;
			description = _description;
			label = _label;
			label2 = _label2;
			label3 = _label3;
			width = 740.0f;
			if (!string.IsNullOrEmpty(_label3))
			{
				width = 960.0f;
			}
		}
		
		/// <summary>
		/// Hides the button when both label and default are empty. Labels with a currency prefix
		/// show only the part after the first slash and shift the text right for an icon. For
		/// example, "jewels/50" shows "50" with the Jewels icon, and "pvp_coins/12" shows "12" with
		/// the PvpCoins icon. The full label, prefix included, picks the sprite.
		/// </summary>
		protected void CustomizeButton (RectTransform button, string label, string defaultLabel = null)
		{
			if (string.IsNullOrEmpty(label))
			{
				label = defaultLabel;
			}
			
			if (string.IsNullOrEmpty(label)) {
				button.gameObject.SetActive(false);
				return;
			}
			button.gameObject.SetActive(true);
			// All currency icons are turned off first so a reused button does not keep the icon
			// from its previous label.
			if (button.Find("Jewels") != null)
			{
				button.Find("Jewels").gameObject.SetActive(false);
			}
			if (button.Find("PvpCoins") != null)
			{
				button.Find("PvpCoins").gameObject.SetActive(false);
			}
			if (button.Find("PvpCoinsSilver") != null)
			{
				button.Find("PvpCoinsSilver").gameObject.SetActive(false);
			}
			
			if (label.StartsWith("jewels/") || label.StartsWith("hard_coins/")) {
				// Split takes only the second segment, so "jewels/5/x" shows "5".
				button.Find("Text").GetComponent<Text>().text = label.Split('/')[1];
				button.Find("Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(
					30f, 9f);
				button.Find("Jewels").gameObject.SetActive(true);
			} else if (label.StartsWith("pvp_coins/")) {
				button.Find("Text").GetComponent<Text>().text = label.Split('/')[1];
				button.Find("Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(
					30f, 9f);
				if (button.Find("PvpCoins") != null)
				{
					button.Find("PvpCoins").gameObject.SetActive(true);
				}
			} else if (label.StartsWith("coliseum_coins/")) {
				button.Find("Text").GetComponent<Text>().text = label.Split('/')[1];
				button.Find("Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(
					30f, 9f);
				if (button.Find("PvpCoinsSilver") != null)
				{
					button.Find("PvpCoinsSilver").gameObject.SetActive(true);
				}
			} else {
				button.Find("Text").GetComponent<Text>().text = label;
				button.Find("Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(
					0f, 9f);
			}
			
			button.GetComponent<Image>().sprite = GetSpriteFor(label);
			// Restores visibility in case ShowRotatingIcon faded this button earlier.
			button.GetComponent<CanvasGroup>().alpha = 1.0f;
		}
		
		public override void Show (Transform dialog)
		{
			dialog.Find ("Title").GetComponent<Text> ().text = title;
			dialog.Find ("Description").GetComponent<Text> ().text = description;
			button[0] = dialog.Find("Buttons/1") as RectTransform;
			button[1] = dialog.Find("Buttons/2") as RectTransform;
			button[2] = dialog.Find("Buttons/3") as RectTransform;
			rotatingIcon = dialog.Find("Buttons/Rotating Icon").gameObject;
			
			// The first button falls back to "Ok", so a message always has at least one visible
			// button.
			CustomizeButton(button[0], label, "Ok");
			CustomizeButton(button[1], label2);
			CustomizeButton(button[2], label3);
			
			rotatingIcon.SetActive(false);
		}
		
		/// <summary>
		/// Index 0 to 2 refers to the buttons captured in Show, so this must follow Show. The
		/// button stays active but fully transparent while the spinner sits at its position.
		/// </summary>
		public void ShowRotatingIcon(int index)
		{
			rotatingIcon.GetComponent<RectTransform>().anchoredPosition = button[index].anchoredPosition;
			button[index].GetComponent<CanvasGroup>().alpha = 0.0f;
			rotatingIcon.SetActive(true);
		}
	}

	/// <summary>
	/// Base for dialogs whose content is fetched remotely; ShowDialog wraps them in a
	/// LoadPendingDialog, which receives the load through Fetch.
	/// </summary>
	private class RemotelyFetchedDialog : Dialog 
	{
		public RemotelyFetchedDialog ()
		{
		}

		public virtual void Fetch (LoadPendingDialog loadPendingDialog) { }
	}

	/// <summary>
	/// Shows the player's own code and resets the search field to empty with a number-pad keyboard
	/// each time it opens.
	/// </summary>
	private class SearchUserDialog : Dialog
	{
		private string code;
		
		public SearchUserDialog (string code)
		{
			this.code = code;
			objectName = "SearchUser";
			height = 891.0f;
		}
		
		public override void Show (Transform dialog) 
		{
			dialog.Find ("YourCode").GetComponent<Text> ().text = code;
			InputField input = dialog.Find ("InputField").GetComponent<InputField> ();
			input.text = string.Empty;
			input.keyboardType = TouchScreenKeyboardType.NumberPad;
		}
	}
	
	/// <summary>
	/// Result of an evolution. The left icon shows the runes consumed and the right the runes
	/// produced, e.g. runesToEvolve 3 and count 2 show 6 and 2.
	/// </summary>
	private class CharmSucceededDialog : Dialog
	{
		private int count;
		private RuneInstance before;
		private RuneInstance after;
		
		public CharmSucceededDialog (RuneInstance before, RuneInstance after, int count)
		{
			this.count = count;
			this.before = before;
			this.after = after;
			
			objectName = "CharmSucceeded";
			height = 1000.0f;
		}
		
		public override void Show (Transform dialog)
		{		
			RuneIconBuilder.Update(dialog.Find("Left").gameObject, before.rune, before.rune.runesToEvolve * count);
			RuneIconBuilder.Update(dialog.Find("Right").gameObject, after.rune, count);
				
			dialog.Find("Stat L 1").GetComponent<Text>().text = before.rune.GetPrimaryStatString();
			dialog.Find("Stat L 2").GetComponent<Text>().text = before.rune.GetSecondaryStatString();
			dialog.Find("Stat R 1").GetComponent<Text>().text = after.rune.GetPrimaryStatString();
			dialog.Find("Stat R 2").GetComponent<Text>().text = after.rune.GetSecondaryStatString();
				
			dialog.Find("Left/Label").GetComponent<Text>().text = before.rune.name;
			dialog.Find("Right/Label").GetComponent<Text>().text = after.rune.name;
		}
	}
	
	private class CharmMultipleDialog : Dialog
	{
		private Slider slider;
		
		private Rune target;
		private Rune after;
		
		private int count;
		private int owned;
		private int max;
		
		/// <summary>
		/// Picks as the evolved rune the entry in Rune.List whose parentRuneId is the target id,
		/// with the last match winning. If none exists it logs an error and evolves into the target
		/// itself. max is whole evolutions affordable from owned runes: owning 7 with runesToEvolve
		/// 3 gives max 2.
		/// </summary>
		public CharmMultipleDialog (Rune target)
		{
			foreach (Rune rune in Rune.List) {
				if (rune.parentRuneId == target.id) {
					after = rune;
				}
			}
			if (after == null) {
				Debug.LogError ("No evolved version found for rune " + target.id + " " + target.name);
				after = target;
			}
			
			owned = Player.RuneCount(target.id);

			max = owned / target.runesToEvolve;
			
			count = 1;
			
			this.target = target;
			
			objectName = "CharmMultiple";
			height = 1150.0f;
			width = 850.0f;
		}
		
		public override void Show (Transform dialog)
		{			
			RuneIconBuilder.Update(dialog.Find("Left").gameObject, target, target.runesToEvolve);
			RuneIconBuilder.Update(dialog.Find("Right").gameObject, after, 1);
			
			dialog.Find ("Stat L 1").GetComponent<Text> ().text = target.GetPrimaryStatString ();
			dialog.Find ("Stat L 2").GetComponent<Text> ().text = target.GetSecondaryStatString ();
			dialog.Find ("Stat R 1").GetComponent<Text> ().text = after.GetPrimaryStatString ();
			dialog.Find ("Stat R 2").GetComponent<Text> ().text = after.GetSecondaryStatString ();
			
			dialog.Find ("Left/Label").GetComponent<Text> ().text = target.name;
			dialog.Find ("Right/Label").GetComponent<Text> ().text = after.name;
			
			// The n0 format adds thousands separators, e.g. 1500 becomes "1,500".
			dialog.Find ("Max").GetComponent<Text>().text = string.Format("{0:n0}", max );
			dialog.Find ("Ok/Label").GetComponent<Text>().text = string.Format("{0:n0}", target.evolutionPrice);
			
			slider = dialog.Find("Slider").GetComponent<Slider>();
			// Starting at 0 makes Update compute count 1.
			slider.normalizedValue = 0.0f;
		}
		
		public override void Update (Transform dialog)
		{
			// Maps the slider to 1..max. With max 4, a value of 0.5 gives 3, and 1.0 gives 5,
			// which is clamped to 4. With max 0 the clamp yields count 0.
			count = (int) (slider.normalizedValue * max) + 1;
			if (count > max)
				count = max;
			
			RuneIconBuilder.Update(dialog.Find("Left").gameObject, target, count * target.runesToEvolve);
			RuneIconBuilder.Update(dialog.Find("Right").gameObject, after, count);
			
			dialog.Find ("Ok/Label").GetComponent<Text>().text = string.Format("{0:n0}", target.evolutionPrice * count);
		}
		
		public override bool RightButtonPressed ()
		{		
			// Price scales with count; when coins are short the not-enough-coins popup is
			// requested instead of evolving.
			if (Player.SoftCoins < target.evolutionPrice * count) {
				Zomon.Popup.NotEnoughSoftCoins (null);
			} else {
				// The first count matching instances become evolution targets, and further ones
				// fill afterInstances until count*(runesToEvolve-1), the extra runes each
				// evolution consumes. With count 2 and runesToEvolve 3, that is 2 targets and 4
				// others. Which instances are chosen follows the inventory's enumeration order.
				List<RuneInstance> targetInstances = new List<RuneInstance>();
				List<RuneInstance> afterInstances = new List<RuneInstance>();
				foreach (RuneInstance instance in Player.RuneInventory.Values) {
					if (instance.runeId != target.id) {
						continue;
					}
					if (targetInstances.Count < count) {
						targetInstances.Add(instance);
					} else {
						afterInstances.Add(instance);
					}
					if (afterInstances.Count == count * (target.runesToEvolve - 1)) {
						break;
					}
				}
				new EvolveRune(targetInstances, afterInstances).Send();
			}
			// Returns false on both paths, so the popup hides after the request or after the coin
			// warning.
			return false;
		}
	}
	
	private partial class BuyMultipleDialog : Dialog
	{
		private Goodie goodie;
		private Rune rune;
		private Slider slider;
		private int count;
		private int max;
		private Transform dialog;
		private System.Action callback;
		
		/// <summary>
		/// Rune goodies get the taller layout, 1025 against 950.
		/// </summary>
		public BuyMultipleDialog(Goodie goodie, System.Action callback)
		{
			this.goodie = goodie;
			this.callback = callback;
			objectName = "BuyMultiple";
			height = goodie.IsRune() ? 1025 : 950;
			width = 850.0f;
		}
		
		/// <summary>
		/// Buying a specific rune always uses the shared rune goodie together with the given rune.
		/// </summary>
		public BuyMultipleDialog(Rune rune, System.Action callback)
		{
			this.goodie = Goodie.RuneGoodie;
			this.rune = rune;
			this.callback = callback;
			objectName = "BuyMultiple";
			height = 1025f;
			width = 850.0f;
		}
	}
	
	/// <summary>
	/// Acts only when a ChangeNameDialog is current. It maps the validity and availability flags to
	/// a step and calls Show again on the same object to redraw it without requeueing.
	/// </summary>
	public void UpdateChangeNameDialog (bool valid, bool available)
	{
		ChangeNameDialog dialog = currentDialog as ChangeNameDialog;
		if (dialog != null)
		{
			if (valid && available) {
				dialog.step = ChangeNameDialog.Step.AVAILABLE;
			} else if (valid && !available) {
				dialog.step = ChangeNameDialog.Step.NOT_AVAILABLE;
			} else if (!valid) {
				dialog.step = ChangeNameDialog.Step.NOT_VALID;
			}

			Transform dialogTransform = frame.Find(dialog.objectName);
			dialog.Show (dialogTransform);
		}
	}
	
	public void ShowSellItemDialog (List<CreatureInstance> instances, int price)
	{
		ShowDialog(new SellItemDialog(instances, price));
	}
	
	public void ShowSellItemDialog (List<RuneInstance> instances, int price)
	{
		ShowDialog(new SellItemDialog(instances, price));
	}
	
	public void ShowBuyDiceSlotDialog (Goodie goodie)
	{
		ShowDialog (new BuyDiceSlotDialog (goodie));
	}
	
	public void ShowSellModeSelectorDialog ()
	{
		ShowDialog(new SellModeSelectorDialog());
	}
		
	public void ShowSellRuneDialog (RuneInstance runeInstance, int maxCount)
	{
		ShowDialog (new SellRuneDialog (runeInstance, maxCount));
	}
	
	public void ShowPVPRewardsDialog (List<Prize> prizes, int rank, int rankLegend, int rankStars)
	{
		ShowDialog (new PVPRewardsDialog(prizes, rank, rankLegend, rankStars));
	}
	
	/// <summary>
	/// Stamps the current player level on the rewards and defers them. Previous level data is
	/// stored right away and the level event is logged through the Facebook SDK; the dialog itself
	/// appears later via ShowPendingLevelUpDialogs.
	/// </summary>
	public void QueueLevelUpDialog (LevelUpDialog.Rewards rewards)
	{
		Debug.Log(string.Format("Level up dialog enqueued (level {0}: {1} soft coins, {2} hard coins)", Player.Level, rewards.softCoins, rewards.hardCoins));
		rewards.level = Player.Level;
		pendingLevelUpDialogs.Enqueue(rewards);
		Player.StorePreviousLevelData();
		
		FB.AppEvents.LogEvent ("fb_mobile_level_achieved", Player.Level);
	}
	
	public void ShowPendingLevelUpDialogs ()
	{
		// Level-up dialogs wait while a battle or the dungeon board is active;
		// LeaveAnimationFinished retries whenever the dialog queue empties.
		if (Zomon.BattleScene.gameObject.activeSelf || Zomon.DungeonBoard.gameObject.activeSelf) {
			return;
		}

		// Each one goes through ShowDialog, so if the popup was inactive the first shows at once
		// and the rest wait in the queue.
		while (pendingLevelUpDialogs.Count > 0) {
			Debug.Log("Level up dialog shown");
			ShowDialog (new LevelUpDialog (pendingLevelUpDialogs.Dequeue()));
		}
	}
	
	public void ShowFacebookConflictDialog (List<UserAccountInfo> accounts)
	{
		// Passing true discards queued dialogs and hides any current one so this conflict dialog
		// comes next.
		ShowDialog (new FacebookConflictDialog (accounts), true);
	}
	
	public void ShowDailyMissions (List<DailyMission> missions)
	{
		ShowDialog (new DailyMissionsDialog (missions));
	}
	
	public void ShowEventBossFight (EventBossFight fight)
	{
		Debug.Log("Showing event boss fight " + fight.id);
		ShowDialog (new EventBossFightDialog(fight));
	}
	
	/// <summary>
	/// Refreshes an open boss-fight dialog from Dungeon.Event; if that fight no longer exists it
	/// stops the dialog's updates and hides the popup.
	/// </summary>
	public void UpdateEventBossFight () {
		// live updating is only supported when the dialog is already showing
		if (currentDialog is EventBossFightDialog && Dungeon.Event != null) {
			EventBossFightDialog eventDialog = currentDialog as EventBossFightDialog;
			int id = eventDialog.GetFightID();
			EventBossFight fight = Dungeon.Event.GetBossFight(id);
			if (fight == null) {
				Debug.Log("Event information received, boss fight " + id + " no longer exists");
				if (IsVisible() && currentDialog is EventBossFightDialog) {
					(currentDialog as EventBossFightDialog).StopUpdating();
					Zomon.Popup.Hide();
				}
			} else {
				eventDialog.UpdateContents(fight);
			}
		}
	}

	/// <summary>
	/// With closeExisting the queue is cleared before the lookup, so a missing object still leaves
	/// the queue empty.
	/// </summary>
	public void ShowDialog (Dialog dialog, bool closeExisting = false)
	{
		if (closeExisting)
		{
			pendingDialogs.Clear();
		}
		
		Dialog dialogToEnqueue = null;
		
		Transform dialogTransform = frame.Find(dialog.objectName);
		
		if (dialogTransform == null)
		{
			Debug.LogError("No object '" + dialog.objectName + "' exists");
			return;
		}
		
		// A frame child with a RemotelyFetched component needs its content loaded. When its
		// loadShown flag is set, the flag is reset and the real dialog is enqueued. Otherwise a
		// LoadPendingDialog wrapping it is enqueued instead.
		RemotelyFetched remotelyFetched = dialogTransform.GetComponent<RemotelyFetched>();
		if (remotelyFetched != null)
		{
			if (remotelyFetched.loadShown) {
				remotelyFetched.loadShown = false;
				dialogToEnqueue = dialog;
			} else {
				LoadPendingDialog pending = new LoadPendingDialog(dialog as RemotelyFetchedDialog, remotelyFetched);
				dialogToEnqueue = pending;
			}
		} else {
			dialogToEnqueue = dialog;
		}
		
		pendingDialogs.Enqueue(dialogToEnqueue);
		
		// While the popup is active the new dialog waits for LeaveAnimationFinished, and
		// closeExisting starts that leave now. When the popup is inactive, showing starts
		// immediately.
		if (gameObject.activeSelf) {
			if (closeExisting)
				Hide();
		} else {
			ShowNextDialog();
		}
	}
	
	/// <summary>
	/// Close handlers, including callbacks given to Hide, run before the next queued dialog
	/// appears; level-up dialogs are tried only once the queue is empty.
	/// </summary>
	protected override void LeaveAnimationFinished()
	{
		base.LeaveAnimationFinished();
		
		if (currentDialog != null) {
			currentDialog.WasClosed();
		}

		if (pendingDialogs.Count > 0)
		{
			ShowNextDialog();
		} else {
			ShowPendingLevelUpDialogs();
		}
		
	}
	
	/// <summary>
	/// Leaves "Background" active so it does not flicker between dialogs; ShowNextDialog sets all
	/// background layers for the new dialog afterwards.
	/// </summary>
	private void HideDialogObjects()
	{
		for (int i = 0; i < frame.childCount; i++)
		{
			GameObject obj = frame.GetChild(i).gameObject;
			if (obj.name != "Background")
				obj.SetActive(false);
		}
	}
	
	/// <summary>
	/// With an empty queue this hides the popup instead of showing anything.
	/// </summary>
	private void ShowNextDialog()
	{
		HideDialogObjects();
		
		if (pendingDialogs.Count == 0)
		{
			Hide();
		} else {
			currentDialog = pendingDialogs.Dequeue();
			
			Transform dialog = frame.Find(currentDialog.objectName);
			
			Transform background = frame.Find("Background");
			Transform background2 = frame.Find("Background PVP");
			Transform backgroundDetail = frame.Find("Background2");
			
			// Negated so a positive offsetY moves the dialog down.
			frameRoot.localPosition = new Vector3(0.0f, -currentDialog.offsetY, 0.0f);
			
			// Show runs before Update so fields that Update relies on, such as
			// CharmMultipleDialog's slider, are already set.
			currentDialog.Show (dialog);
			currentDialog.Update (dialog);
			
			background.gameObject.SetActive(currentDialog.background == 1);
			background2.gameObject.SetActive(currentDialog.background == 2);
			backgroundDetail.gameObject.SetActive(currentDialog.background > 0 && currentDialog.backgroundDetail);
			
			frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, currentDialog.width);
			frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentDialog.height);
			// Recorded so Update resizes the frame only when a dialog changes its height later.
			currentDialogHeight = currentDialog.height;
			
			dialog.gameObject.SetActive(true);
			
			Show();
			
			currentDialog.DidAppear (dialog);
		}
	}
	
	/// <summary>
	/// Runs the current dialog's Update each frame and applies any height change to the frame.
	/// </summary>
	public void Update ()
	{
		base.Update ();
		
		if (currentDialog != null)
		{
			Transform dialog = frame.Find(currentDialog.objectName);
			currentDialog.Update(dialog);
			
			if (currentDialog.height != currentDialogHeight)
			{
				currentDialogHeight = currentDialog.height;
				frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentDialogHeight);
			}
		}
		
	}
	
	/// <summary>
	/// A capture dialog notifies the battle scene first. If the popup is active, the callback joins
	/// Closed and runs after the leave animation. Otherwise it runs immediately.
	/// </summary>
	public void Hide(System.Action callback)
	{
		if (currentDialog is CaptureDialog) {
			Zomon.BattleScene.CaptureDialogDismissed();
		}
		if (this.gameObject.activeSelf) {
			currentDialog.Closed += callback;
			
			Hide ();
		} else {
			if (callback != null)
				callback();
		}
	}
	
	/// <summary>
	/// Sends the team change for the shown creature; the popup stays open.
	/// </summary>
	public void OnSelectButtonPressed ()
	{
		Zomon.PlayFX (AudioPlayer.FX.BUTTON);
		if (currentDialog is CreatureDialog) {
			var dialog = currentDialog as CreatureDialog;
			new ChangeTeam (dialog.teamIndex, dialog.teamSlotIndex, dialog.instance.id).Send ();
		}
	}
	
	/// <summary>
	/// Popup-level routing for specific dialog types comes before the dialog's own handler. The
	/// final fallback hides the popup whenever that handler returns false.
	/// </summary>
	public void RightButtonPressed ()
	{
		Zomon.PlayFX (AudioPlayer.FX.BUTTON);
		if (currentDialog is MessageDialog) {
			if (!((MessageDialog) currentDialog).RightButtonPressed()) {
				Hide ();
			}
		} else if (currentDialog is DungeonInfoDialog) {
			// In rewards mode the button closes the rewards view; otherwise it asks to enter the
			// dungeon and leaves the popup open.
			if ( ((DungeonInfoDialog) currentDialog).rewardsMode) {
				Zomon.Instance.DungeonRewardsClosed ();
				Hide ();
			} else {
				Zomon.Instance.EnterDungeonRequested ();
			}
		} else if (currentDialog is CaptureDialog) {
			var dialog = currentDialog as CaptureDialog;
			// With no matching balls it offers the ball goodie for the creature's first type
			// instead of capturing.
			if (dialog.typeCount == 0) {
				Goodie ballGoodie = Goodie.GetByBallTypeFor (dialog.creature.firstType);
				ShowNotEnoughBallsDialog (ballGoodie, dialog);
			} else {
				Zomon.BattleScene.Capture (Item.BallTypeFor (dialog.creature.firstType));
			}
		
		} else if (currentDialog is SettingsDialog) {
			Transform cDialog = frame.Find(currentDialog.objectName);
			
			Settings.volumeMusic = cDialog.Find("Layout/Volume Group/Sliders/Slider Music").GetComponent<Slider>().value;
			Settings.volumeFX    = cDialog.Find("Layout/Volume Group/Sliders/Slider FX").GetComponent<Slider>().value;
			
			Settings.localNotificationEnergyRefill = cDialog.Find("Layout/Notifications Group/Toggles/Toggle Button 1").GetComponent<ToggleButton> ().on;
			Settings.localNotificationPvPEnergyRefill = cDialog.Find("Layout/Notifications Group/Toggles/Toggle Button 2").GetComponent<ToggleButton> ().on;
			
			// Volume and local notification toggles are saved immediately; remote notification
			// toggles are compared against their previous values below.
			Settings.Save();
			
			bool msg = Settings.remoteNotificationInstantMessages;
			bool ally = Settings.remoteNotificationAllyRequest;
			bool spec = Settings.remoteNotificationSpecialEvents;
			
			Settings.remoteNotificationInstantMessages = cDialog.Find("Layout/Notifications Group/Toggles/Toggle Button 3").GetComponent<ToggleButton> ().on;
			Settings.remoteNotificationAllyRequest     = cDialog.Find("Layout/Notifications Group/Toggles/Toggle Button 4").GetComponent<ToggleButton> ().on;
			Settings.remoteNotificationSpecialEvents   = cDialog.Find("Layout/Notifications Group/Toggles/Toggle Button 5").GetComponent<ToggleButton> ().on;
			
			bool changed = (msg != Settings.remoteNotificationInstantMessages) ||
			               (ally != Settings.remoteNotificationAllyRequest) ||
			               (spec != Settings.remoteNotificationSpecialEvents);
			
			
			// Only changed remote settings need a server request, sent after the popup closes
			// behind a "Saving..." loading dialog.
			if (changed) {
				Hide (() => {
					ShowLoadingDialog ("Saving...");
					new ChangeSettings ().Send ();
				});	
			} else {
				Hide ();
			}
		} else if (currentDialog is UseItemDialog) {
			var dialog = currentDialog as UseItemDialog;
			// Potions and dust open their use flow after the popup closes; other categories leave
			// the popup open.
			switch (dialog.instance.item.category) {
			case Item.Category.POTION:
				Hide (() => {
					Zomon.Instance.ShowUsePotion (dialog.instance);
				});
				break;
			case Item.Category.DUST:
				Hide (() => {
					Zomon.Instance.ShowUseDust (dialog.instance); 
				});
				break;
			default:
				break;
			}

		} else if (currentDialog is ConfirmUseItemDialog) {
			var dialog = currentDialog as ConfirmUseItemDialog;
			dialog.TappableButton_Tapped ();
		} else if (!currentDialog.RightButtonPressed ()) {
			Hide ();
		}
	}
	
	/// <summary>
	/// Same routing scheme as RightButtonPressed; the dungeon, capture, settings and logout
	/// branches do not hide the popup here.
	/// </summary>
	public void LeftButtonPressed ()
	{
		Zomon.PlayFX (AudioPlayer.FX.BUTTON);
		if (currentDialog is DungeonInfoDialog) {
			Zomon.Instance.DungeonRewardsClosed ();
		} else if (currentDialog is CaptureDialog) {
			Zomon.BattleScene.Capture (Item.Type.BALL_B);
		} else if (currentDialog is SearchUserDialog) {
			Transform dialog = frame.Find(currentDialog.objectName);
			// Sends an ally request with whatever code was typed, then closes.
			new SendAllyRequest (dialog.Find ("InputField").GetComponent<InputField> ().text, null).Send ();
			Hide ();
		} else if (currentDialog is SettingsDialog) {
			ShowConfirmLogoutDialog ();
		} else if (currentDialog is ConfirmLogoutDialog) {
			Zomon.Instance.Logout ();
		} else if (!currentDialog.LeftButtonPressed ()) {
			Hide ();
		}
	}
	
	/// <summary>
	/// Unlike the other handlers this plays no button sound; a false result from the dialog hides
	/// the popup.
	/// </summary>
	public void CustomButtomPressed (string name)
	{
		if (!currentDialog.CustomButtonPressed (name)) {
			Hide ();
		}
	}
	
	public void ExtraButtonPressed ()
	{
		Zomon.PlayFX (AudioPlayer.FX.BUTTON);
		if (currentDialog is DungeonInfoDialog) {
			// When energy is short the assault is deferred into the not-enough-energy callback;
			// otherwise it is sent and the popup hides at once.
			if (Player.Energy < Dungeon.Info.energy){
				Zomon.Popup.NotEnoughEnergy (() => {
					new AssaultDungeon (Dungeon.GetDictionaryById()[Dungeon.Info.dungeonId] ).Send ();	
					Hide ();
				});
			} else {
				new AssaultDungeon (Dungeon.GetDictionaryById()[Dungeon.Info.dungeonId]).Send ();	
				Hide ();
			}

		} else if (currentDialog is CaptureDialog) {
			var dialog = currentDialog as CaptureDialog;
			// With no master balls it offers the master_ball goodie instead of capturing.
			if (dialog.masterCount == 0) {
				Goodie ballGoodie =  Goodie.ForUIPopupAsDictionaryByCode["master_ball"];
				ShowNotEnoughBallsDialog (ballGoodie, dialog);
			} else {
				Zomon.BattleScene.Capture (Item.Type.BALL_M);
			}
		} else if (!currentDialog.ExtraButtonPressed ()) {
			Hide ();
		}
	}
	
	/// <summary>
	/// The base CloseButtonPressed returns false, so this hides the popup unless the dialog
	/// overrides it.
	/// </summary>
	public void XButtonPressed ()
	{
		Zomon.PlayFX (AudioPlayer.FX.BUTTON);
		if (!currentDialog.CloseButtonPressed ()) {
			Hide ();
		}
	}
}
