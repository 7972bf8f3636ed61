/*
 * Builds the game's modal dialogs and hands each one to ShowDialog, mostly as MessageDialog
 * instances whose left, right, close and extra events are wired to lambdas before it is shown.
 * Many handlers call Hide with a continuation, so that the screen change, message send or next
 * dialog runs after the current dialog is dismissed. Several flows lead into one another: currency
 * shortfall dialogs reopen the dialog that triggered them, and the dungeon death, leave
 * confirmation and help request dialogs chain together. State shared across calls is the current
 * dialog, whose panel is found under frame by its objectName, and two pending queues that
 * IsVisibleOrPending reports on. Each Show method chooses the bool it passes as ShowDialog's
 * second argument, which ShowFacebookOrGuestDialog calls closeExisting.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public partial class Popup : PopupController
{
	/// <summary>
	/// Button backgrounds returned by GetSpriteFor, which reads them through Zomon.Popup rather
	/// than from the instance it is called on.
	/// </summary>
	public Sprite redButton;
	public Sprite greenButton;

	float currentDialogHeight = 0;
	/// <summary>
	/// The dialog most recently handed to these methods, read by IsVisible, UpdateMachineDialog,
	/// ShowMidasHandDialog and the ConfirmUseItem forwarders; it is not assigned here, which is why
	/// IsVisible also checks that its panel is active.
	/// </summary>
	Dialog currentDialog;
	RectTransform m_frame;
	RectTransform m_frameRoot;

	/// <summary>
	/// Level-up rewards waiting to be shown; in these methods they are only counted, by
	/// IsVisibleOrPending.
	/// </summary>
	Queue<LevelUpDialog.Rewards> pendingLevelUpDialogs = new Queue<LevelUpDialog.Rewards>();
	/// <summary>
	/// Dialogs waiting their turn; ShowMessageDialogWithPriority swaps in a new queue object and
	/// refills it, so the field does not keep one identity across calls.
	/// </summary>
	Queue<Dialog> pendingDialogs = new Queue<Dialog>();

	/// <summary>
	/// Green for the exact label "Yes" or any label starting with "jewels/" or "hard_coins/", red
	/// for everything else; e.g. "No" gets red and "jewels/50" gets green. The label must not be
	/// null, because StartsWith is called on it once the equality test fails.
	/// </summary>
	static Sprite GetSpriteFor(string label) {
		if ("Yes" == label || label.StartsWith("jewels/") || label.StartsWith("hard_coins/"))
			return Zomon.Popup.greenButton;
		else
			return Zomon.Popup.redButton;
	}

	public Dialog GetCurrentDialog()
	{
		return currentDialog;
	}

	/// <summary>
	/// Busy means a dialog is on screen or either pending queue is non-empty; the queues are
	/// checked only when nothing is visible.
	/// </summary>
	public bool IsVisibleOrPending() {
		if (IsVisible()) return true;
		if (pendingDialogs.Count > 0) return true;
		if (pendingLevelUpDialogs.Count > 0) return true;
		return false;
	}
	public bool IsVisible()
	{
		// Visible means the child of frame named after the current dialog exists and is active in
		// the hierarchy, so an inactive parent also counts as hidden; no current dialog or no
		// matching child gives false.
		if (currentDialog != null)
		{
			Transform popupPanel = frame.Find(currentDialog.objectName);
			if (popupPanel != null)
				return popupPanel.gameObject.activeInHierarchy;
		}
		return false;
	}

	public void ShowFacebookOrGuestDialog(bool closeExisting = false)
	{
		ShowDialog(new FacebookOrGuestDialog(), closeExisting);
	}

	public void ShowConnectingDialog()
	{
		ShowDialog(new ConnectingDialog(), true);
	}

	public void ShowConfirmLogoutDialog()
	{
		ShowDialog(new ConfirmLogoutDialog(), true);
	}

    public void ShowLoadingDialog(string loadingText = null)
    {
        ShowDialog(new LoadingDialog(loadingText), true);
    }

    public void ShowRetrySendMessageDialog(Message pendingMessage)
	{
		// Abort drops the connection; Retry and the close button both hide the dialog first and
		// only then resend the same message object.
		Dialog dialog = new MessageDialog("Connectivity issue", "The internet connection appears to be offline", "Abort", "Retry");

		// Shared by right and close, so dismissing the dialog counts as a retry rather than an
		// abort.
		var retry = new System.Action(() => Hide(() => { pendingMessage.Send();}));

		dialog.left += () => Zomon.Instance.AbortConnection();
		dialog.right += retry;
		dialog.close += retry;
		
		ShowDialog(dialog, true);
	}

	public void ShowErrorDialog(string title, string description, System.Action onClose = null)
	{
		Dialog dialog = new MessageDialog(title, description, null, null);
		if (onClose != null)
			dialog.Closed += onClose;
		// Close handlers are stripped from whichever dialog is current before the error dialog is
		// shown; the error dialog's own Closed handler is kept.
		if (currentDialog != null)
			currentDialog.RemoveCloseEventHandlers();
		ShowDialog(dialog, true);
	}

	public void ShowMessageDialog(string title, string description, System.Action onClose = null)
	{
		Dialog dialog = new MessageDialog(title, description, null, null);
		if (onClose != null)
			dialog.Closed += onClose;
		// Unlike ShowErrorDialog, the current dialog keeps its close handlers, and false is passed
		// to ShowDialog.
		ShowDialog(dialog, false);
	}

	public void ShowMessageDialogWithPriority(string title, string description, System.Action onClose = null)
	{
		Dialog dialog = new MessageDialog(title, description, null, null);
		if (onClose != null)
			dialog.Closed += onClose;
		// Detaches the existing queue so that, if ShowDialog queues this dialog, it becomes the
		// first entry; the old entries are appended behind it. E.g. pending [A, B] becomes [M, A,
		// B] when M is queued, or stays [A, B] if M is shown at once.
		var pending = this.pendingDialogs;
		this.pendingDialogs = new Queue<Dialog>();
		ShowDialog(dialog, false);
		while (pending.Count > 0)
		{
			this.pendingDialogs.Enqueue(pending.Dequeue());
		}
	}

    public void ShowFullInventoryDialog(FullInventoryDialog.OnPurchase callback = null)
    {
        Dialog dialog = new FullInventoryDialog(callback);
        ShowDialog(dialog, false);
    }

    public void ShowDungeonPauseDialog()
	{
		MessageDialog dialog = new MessageDialog("Pause", "Beware! Any rewards would be lost if you leave the dungeon!", "Leave", "Resume");
		// Leave does not quit directly; it opens the ConfirmLeaveDungeon dialog.
		dialog.left += () => ConfirmLeaveDungeon();
		// Resume is wired only if the battle scene is active and enabled when the dialog is built;
		// otherwise Resume and close get no handler here.
		if (Zomon.BattleScene.isActiveAndEnabled)
		{
			dialog.right += () => Zomon.BattleScene.Resume();
			dialog.close += () => Zomon.BattleScene.Resume();
		}
		ShowDialog(dialog, false);
	}

	public void ShowBattlePauseDialog()
	{
		// Same flow as the dungeon pause, except that Leave goes to ConfirmLeaveBattle and true is
		// passed to ShowDialog.
		MessageDialog dialog = new MessageDialog("Pause", "Beware! Any rewards would be lost if you leave the battle!", "Leave", "Resume");
		dialog.left += () => ConfirmLeaveBattle();
		if (Zomon.BattleScene.isActiveAndEnabled)
		{
			dialog.right += () => Zomon.BattleScene.Resume();
			dialog.close += () => Zomon.BattleScene.Resume();
		}
		ShowDialog(dialog, true);
	}

	public void ConfirmLeaveDungeon()
	{
		MessageDialog dialog = new MessageDialog("Leave Dungeon", "If you leave now, you will lose any collected objects or coins! Are you sure?", "No", "Yes");
		// Yes sends AbandonDungeon(true). No and close resume the battle only if the scene's
		// GameObject is activeSelf at build time, which is a different test from the
		// isActiveAndEnabled used by the pause dialogs.
		dialog.right += () => new AbandonDungeon(true).Send();
		if (Zomon.BattleScene.gameObject.activeSelf)
		{
			dialog.close += () => Zomon.BattleScene.Resume();
			dialog.left += () => Zomon.BattleScene.Resume();
		}
		ShowDialog(dialog, true);
	}


	public void ConfirmLeaveBattle()
	{
		MessageDialog dialog = new MessageDialog("Leave Battle", "If you leave now, you will lose this battle!\nAre you sure?", "No", "Yes");
		// After hiding, the player is sent to the screen for the battle type as read at that
		// moment; only EVENT also sends AbandonDungeon, and any type other than PVP, COLISEUM or
		// EVENT goes to QUESTS.
		dialog.right += () => {
			Zomon.Popup.Hide(() => {
				switch (Dungeon.Info.battleType) {
				case DungeonInfo.BattleType.PVP:
					Zomon.Instance.ShowScreen(Zomon.Screen.PVP);
					break;
				case DungeonInfo.BattleType.COLISEUM:
					Zomon.Instance.ShowScreen(Zomon.Screen.COLISEUM);
					break;
				case DungeonInfo.BattleType.EVENT:
					new AbandonDungeon(true).Send();
					Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
					break;
				default:
					Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
					break;
				}
			});
		};
		if (Zomon.BattleScene.gameObject.activeSelf)
		{
			dialog.close += () => Zomon.BattleScene.Resume();
			dialog.left += () => Zomon.BattleScene.Resume();
		}
		ShowDialog(dialog, true);
	}

	public void NotEnoughEnergy(System.Action afterRefill = null)
	{
		Goodie goodie = null;
		// Two variants. Without an "energy_refill" goodie, the dialog only offers the shop and the
		// known goodie codes are logged; with it, the left button buys the refill directly.
		if (!Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("energy_refill", out goodie))
		{
			Debug.LogError("No goodie named energy_refill: using alternative dialog. Goodies known: " + string.Join(",", new List<string>(Goodie.ForUIPopupAsDictionaryByCode.Keys).ToArray()));
			Dialog dialog = new MessageDialog("Not Enough Energy", "You can get your energy back at the Shop. Do you want to go there now?", "No", "Yes");
			dialog.right += () => {
				Zomon.Popup.Hide();
				Zomon.Instance.ShowScreen(Zomon.Screen.SHOP);
			};
			ShowDialog(dialog, true);
		}
		else
		{
			// In this branch the price is on the left button and No on the right; no handler is
			// attached to right or close.
			MessageDialog dialog = new MessageDialog("Not Enough Energy", "You can get your energy back at the Shop, or even do it right now! Do it now?", goodie.formattedPrice, "No");
			dialog.width = 800;
			dialog.left += () => {
				// A jewel shortfall passes on the missing amount, e.g. price 50 with 30 held asks
				// for 20; dismissing that dialog re-enters NotEnoughEnergy with the same
				// afterRefill.
				if (Player.HardCoins < goodie.price)
				{
					NotEnoughHardCoins(goodie.price - Player.HardCoins, null, () => { NotEnoughEnergy(afterRefill); } );
				}
				else
				{
					// Spins button 0 while the purchase is in flight; on success the popup hides
					// and afterRefill runs if given.
					dialog.ShowRotatingIcon(0);
					new PurchaseGoodie(goodie, delegate {
						Zomon.Popup.Hide();
						if (afterRefill != null) afterRefill();
						}, 1).Send(); } };
			ShowDialog(dialog, true);
		}
	}

	public void NotEnoughHardCoins(int missing, System.Action yesEventHandler = null, System.Action dismissEventHandler = null)
	{
		// The {0:n0} format adds group separators and no decimals, e.g. 1500 reads "1,500" under
		// an English culture.
		Dialog dialog = new MessageDialog("Not enough jewels", "You need " + string.Format("{0:n0}", missing) + " more jewels! Do you want to buy them?", "No", "Yes");
		// No and close are wired only when a dismiss handler is given; without one they get no
		// handler here.
		if (dismissEventHandler != null) {
			var h = new System.Action(() => { Hide(dismissEventHandler);});
			dialog.close += h;
			dialog.left += h;
		}
		dialog.right += () => {
			// Yes hides first and then runs yesEventHandler, or opens the shop's jewels tab when
			// none was given.
			Hide(yesEventHandler != null ? yesEventHandler : () => Zomon.Instance.ShowShop(ShopScreen.ShopTab.JEWELS));
		};
		ShowDialog(dialog, true);
	}

	public void NotEnoughSoftCoins(System.Action onRefuseHandler = null)
	{
		Dialog dialog = new MessageDialog("Not enough money", "You have no money left! Do you want to buy some?", "No", "Yes");
		// Here Hide is called without a continuation and the shop opens straight after, unlike
		// NotEnoughHardCoins, which defers its follow-up to Hide's callback.
		dialog.right += () => { Hide(); Zomon.Instance.ShowShop(ShopScreen.ShopTab.OTHERS); };
		dialog.left += () => { Hide(); if (onRefuseHandler != null) onRefuseHandler(); };
		ShowDialog(dialog, true);
	}

	public void NotEnoughPVPCoins()
	{
		Dialog dialog = new MessageDialog("Not enough coins", "Play League to earn League coins", null, null);
		// Only the right event gets Hide, and both labels are null; the two coin dialogs below
		// follow the same pattern.
		dialog.right += Hide;
		ShowDialog(dialog, true);
	}
	
	public void NotEnoughColiseumCoins()
	{
		Dialog dialog = new MessageDialog("Not enough coins", "Play Coliseum to earn Coliseum coins", null, null);
		dialog.right += Hide;
		ShowDialog(dialog, true);
	}
	
	public void NotEnoughPalCoins()
	{
		Dialog dialog = new MessageDialog("Not enough Pal coins", "Enter dungeons with your friends to win more pal coins!", null, null);
		dialog.right += Hide;
		ShowDialog(dialog, true);
	}
	
	public void NotEnoughPotions()
	{
		// No handler is attached; "Close" is the only label given.
		Dialog dialog = new MessageDialog("Not enough potions", "You have no potions left!", "Close", null);
		ShowDialog(dialog, true);
	}

	public void ShowTeamCandidate(int teamIndex, int teamSlotIndex, CreatureInstance instance)
	{
		// Same dialog type as ShowCreature, but built with team and slot indices, and true is
		// passed to ShowDialog.
		Dialog dialog = new CreatureDialog(teamIndex, teamSlotIndex, instance);
		ShowDialog(dialog, true);
	}

	public void ShowCreature(CreatureInstance instance)
	{
		CreatureDialog d = new CreatureDialog(instance);
		ShowDialog(d, false);
	}

	public void ShowCharmResults(RuneInstance before, RuneInstance after, int count)
	{
		Dialog dialog = new CharmSucceededDialog(before, after, count);
		ShowDialog(dialog, false);
	}

	public void ShowCharmMultiple(Rune target)
	{
		Dialog dialog = new CharmMultipleDialog(target);
		ShowDialog(dialog, false);
	}

	public void ShowBuyMultiple(Goodie goodie, System.Action yesHandler)
	{
		Dialog dialog = new BuyMultipleDialog(goodie, yesHandler);
		ShowDialog(dialog, false);
	}

	public void ShowBuyMultiple(Rune rune, System.Action yesHandler)
	{
		Dialog dialog = new BuyMultipleDialog(rune, yesHandler);
		ShowDialog(dialog, false);
	}

	public void ShowConfirmEngrave(CreatureInstance creatureInstance, RuneInstance runeInstance, int runeSlotIndex)
	{
		Dialog dialog = new ConfirmEngraveDialog(creatureInstance, runeInstance, runeSlotIndex);
		ShowDialog(dialog, false);
	}

	public void ShowSearchUser()
	{
		Dialog dialog = new SearchUserDialog(Player.SearchCode);
		ShowDialog(dialog, false);
	}

	public void ShowSettings()
	{
		Dialog dialog = new SettingsDialog();
		ShowDialog(dialog, false);
	}

	public void ShowMailboxMessage (MailboxMessage msg)
	{
		Dialog dialog = new MailboxMessageDialog(msg);
		ShowDialog(dialog, false);
	}

	public void ShowDungeonInfo()
	{
		DungeonInfoDialog d = new DungeonInfoDialog(false);
		ShowDialog(d, true);
	}

	public void ShowDungeonRewards()
	{
		DungeonInfoDialog d = new DungeonInfoDialog(true);
		ShowDialog(d, false);
	}

	public void ShowDungeonDeathMessage()
	{
		MessageDialog dialog = new MessageDialog("Your Zomons are dead!", string.Format("Your Zomons have been defeated! Do you want to revive them?"), "No", Goodie.FormatPrice(GameVar.Instance.priceRechargeHealth, Goodie.GoodieCurrency.HARD_COINS));
		// No and close share this path. A SOLO event boss leads to the event help request. Other
		// event boss battles send AbandonDungeon(false), spin button 0 and return to the specials
		// map once the message is sent. Ordinary dungeons go to the leave confirmation with
		// afterBattle false.
		System.Action leaveDungeonAction = () =>
		{
			Debug.Log("Player chooses not to revive zomons, event battle: " + Dungeon.Info.battleIsEventBoss);
			if (Dungeon.Info.battleIsEventBoss)
			{
				if (Dungeon.Info.battleType == DungeonInfo.BattleType.SOLO)
				{
					Hide();
					ShowAskForEventHelp();
				}
				else
				{
					var leave = new AbandonDungeon(false);
					leave.MessageSent += () => {
						Hide();
						Zomon.Instance.mapModeSpecials = true;
						Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
					};
					leave.Send();
					dialog.ShowRotatingIcon(0);
				}
			}
			else
			{
				Hide();
				ShowDungeonLeaveConfirmation(false);
			}
		};
		dialog.left += leaveDungeonAction;
		dialog.close += leaveDungeonAction;
		dialog.right += () =>
		{
			// On a jewel shortfall, the shortfall dialog's Yes opens the jewels shop with this
			// death message passed as both of its handlers, and its dismiss also reopens this
			// dialog.
			if (Player.HardCoins < GameVar.Instance.priceRechargeHealth)
				Zomon.Popup.NotEnoughHardCoins(GameVar.Instance.priceRechargeHealth - Player.HardCoins, 
					() => Zomon.Popup.ShowJewelsShopDialog(ShowDungeonDeathMessage, ShowDungeonDeathMessage), 
					ShowDungeonDeathMessage);
			else
			{
				dialog.ShowRotatingIcon(1);
				// The revive goodie is read with the indexer, with no fallback like the one in
				// NotEnoughEnergy.
				Goodie g = Goodie.ForUIPopupAsDictionaryByCode["revive_in_dungeon"];
				PurchaseGoodie purchase = new PurchaseGoodie(g, delegate {
						Hide();
						BattleTeam playerTeam = Dungeon.Info.playerTeam;
						// On success, each of the five slots is healed to max in the team's health
						// arrays and, where a creature is present, on the creature too; empty
						// slots only get the array reset.
						for (int k = 0; k < 5; k++)
						{
							playerTeam.currentHealth[k] = playerTeam.maxHealth[k];
							if (playerTeam.Creatures[k] != null)
								playerTeam.Creatures[k].currentHealth = playerTeam.Creatures[k].maxHealth;
						}
						Zomon.DungeonBoard.PlayerBoughtRevival();
					}, 1);
				purchase.AddDungeonParameters();
				purchase.Send();
			}
		};
		ShowDialog(dialog, true);
	}

	public void ShowBattleLostMessage(bool coliseum = false)
	{
		MessageDialog dialog = new MessageDialog("Battle Lost!", string.Format("Your Zomons have been defeated! Do you want to revive them?"), "No", Goodie.FormatPrice(GameVar.Instance.priceRechargeHealth, Goodie.GoodieCurrency.HARD_COINS));
		// No and close hide the popup and then finish the battle, passing the coliseum flag
		// through.
		System.Action leaveBattleAction = () =>
		{
			Hide(() => { Zomon.Instance.BattleFinished(coliseum); } );
		};
		// Rebuilds this same dialog; it is the return path from the jewel shortfall and jewels
		// shop flows.
		System.Action again = () => ShowBattleLostMessage(coliseum);
		System.Action purchase = () => Zomon.Popup.ShowJewelsShopDialog(again, again);
		dialog.left += leaveBattleAction;
		dialog.close += leaveBattleAction;
		dialog.right += () =>
		{
			if (Player.HardCoins < GameVar.Instance.priceRechargeHealth)
				Zomon.Popup.NotEnoughHardCoins(GameVar.Instance.priceRechargeHealth - Player.HardCoins, purchase, again);
			else
			{
				// The revive request depends on the battle: coliseum when the flag is set, event
				// boss only for an event boss in an EVENT battle, and solo otherwise, so an event
				// boss fought in SOLO uses BattleSolo. The popup hides once the message is sent.
				Message reqBattle;
				if (coliseum)
				{
					reqBattle = new BattleColiseum(true);
				}
				else if (Dungeon.Info.battleIsEventBoss && Dungeon.Info.battleType == DungeonInfo.BattleType.EVENT)
				{
					reqBattle = new BattleEventBoss(true);
				}
				else
				{
					reqBattle = new BattleSolo(true);
				}
				reqBattle.MessageSent += delegate {
					Zomon.Popup.Hide();
				};
				reqBattle.Send();
				dialog.ShowRotatingIcon(1);
			}
		};
		ShowDialog(dialog, false);
	}

	public void ShowDungeonLeaveConfirmation(bool afterBattle = true)
	{
		// Event boss battles skip the confirmation. With a current dungeon they go to the event
		// help request; otherwise AbandonDungeon(false) is sent and the map switches to specials
		// mode once it is sent.
		if (Dungeon.Info.battleIsEventBoss)
		{
			if (Dungeon.Current != null)
				ShowAskForEventHelp();
			else
			{
				var abandon = new AbandonDungeon(false);
				abandon.MessageSent += () => { Zomon.Instance.mapModeSpecials = true; Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS); };
				abandon.Send();
			}
			return;
		}
		MessageDialog dialog = new MessageDialog("Are you sure?", "<color=\"red\">If you leave now, you'll lose any coins and objects you found in " +
			"this dungeon!</color>", "No", "Yes");
		// No and close go back to the dialog that led here, battle lost when afterBattle is set
		// and the death message otherwise, and Hide is called after that show call.
		System.Action leaveDungeonAction = () => { if (afterBattle) ShowBattleLostMessage(); else ShowDungeonDeathMessage(); Hide(); } ;

		dialog.left += leaveDungeonAction;
		dialog.close += leaveDungeonAction;

		// Yes in a NORMAL dungeon offers the help request. Otherwise, including when there is no
		// current dungeon, the map is shown and AbandonDungeon(true) is sent; since
		// wasNormalDungeon is false in that branch, mapModeSpecials equals dungeon != null.
		dialog.right += () => {
			Dungeon dungeon = Dungeon.Current;
			var wasNormalDungeon = dungeon != null && dungeon.section == Dungeon.Section.NORMAL;
			if (wasNormalDungeon)
			{
				ShowAskForHelp(afterBattle);
			}
			else
			{
				Zomon.Instance.mapModeSpecials = dungeon != null && !wasNormalDungeon;
				Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
				new AbandonDungeon(true).Send();
			}
			Hide();
		};

		ShowDialog(dialog, false);
	}

	public void ShowAskForHelp(bool afterBattle = true)
	{
		// Three labels: Back on the left, Leave on the right and Yes as the extra button.
		MessageDialog dialog = new MessageDialog("Leaving the dungeon", "Do you want to send a help request?\n\nIf a friend finds your corpse soon, you could still recover your loot!", "Back", "Leave", "Yes");
		
		System.Action backAction = () => {
			Hide();
			ShowDungeonLeaveConfirmation(afterBattle);
		};
		dialog.close += backAction;
		dialog.left += backAction;

		Dungeon dungeon = Dungeon.Current;
		// Computed when the dialog is built. With no current dungeon it counts as normal, so both
		// exits below leave specials mode off, unlike the default in ShowDungeonLeaveConfirmation.
		bool wasNormalDungeon = (dungeon != null) ? dungeon.section == Dungeon.Section.NORMAL : true;

		dialog.right += () => {
			Zomon.Instance.mapModeSpecials = !wasNormalDungeon;
			Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
			new AbandonDungeon(true).Send();
			Hide();
		};

		// Yes ends the run by sending a help request with the prizes collected so far, instead of
		// AbandonDungeon.
		dialog.extra += () => {
			Zomon.Instance.mapModeSpecials = !wasNormalDungeon;
			Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
			new AskHelpAfterDeath(Dungeon.Info.collectedPrizes).Send();
			Hide();
		};

		ShowDialog(dialog, false);
	}

	public void ShowAskForEventHelp()
	{
		MessageDialog dialog = new MessageDialog("The boss lives!", "Do you want to send a help request?\nThere is still time until the boss flees!", "No", "Yes");

		// No and close send AbandonDungeon(false) and, after hiding, open the map in specials
		// mode.
		System.Action noAction = () =>
		{
			new AbandonDungeon(false).Send();
			Hide(() => { Zomon.Instance.mapModeSpecials = true; Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS); });
		};
		dialog.close += noAction;
		dialog.left += noAction;

		// Yes spins button 2 and returns to the specials map only after ShareEventBoss is sent.
		dialog.right += () => {
			dialog.ShowRotatingIcon(2);
			var msg = new ShareEventBoss();
			msg.MessageSent += () => {
				Zomon.Popup.Hide(() => { Zomon.Instance.mapModeSpecials = true; Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);});
			};
			msg.Send();
		};

		ShowDialog(dialog, false);
	}

	public void ShowInviteAfterDungeon(User ally)
	{
		Dialog dialog = new InviteAfterDungeonDialog(ally);
		ShowDialog(dialog, false);
	}

	public void ShowConfirmRunePurchase(Rune rune)
	{
		Goodie g = Goodie.RuneGoodie;
		// The price comes from the shared rune goodie, not from the rune; e.g. a price of 2500
		// reads "Exchange for 2,500" followed by that goodie's coin name.
		MessageDialog dialog = new MessageDialog(rune.name, string.Format("Exchange for {0:n0} {1}?", g.price, g.humanCoin()), "No", Goodie.FormatPrice(g.price, g.currency));
		dialog.right += () => { dialog.ShowRotatingIcon(1); PurchaseGoodie.RunePurchase(rune, () => Hide(), 1).Send(); };
		ShowDialog(dialog, true);
	}

	public void ShowConfirmGoodiePurchase(Goodie goodie, System.Action yesEventHandler = null, System.Action dismissEventHandler = null)
	{
		string title = goodie.name;
		
		// The title is the goodie's name, and the price button uses the goodie's own currency.
		MessageDialog dialog = new MessageDialog(title, string.Format("Exchange for {0:n0} {1}?", goodie.price, goodie.humanCoin()), "No", Goodie.FormatPrice(goodie.price, goodie.currency));
		if (dismissEventHandler != null) {
			var h = new System.Action(() => { Hide(dismissEventHandler);});
			dialog.close += h;
			dialog.left += h;
		}
		dialog.right += () => {
			dialog.ShowRotatingIcon(1);
			// Hide with yesEventHandler, which may be null, runs once the purchase message is
			// sent.
			var purch = new PurchaseGoodie(goodie, true, null, 1);
			purch.MessageSent += () => { Hide(yesEventHandler);};
			purch.Send();
		};
		ShowDialog(dialog, true);
	}

	public Dialog ShowConfirmDialog(string title, string subtitle, System.Action yesEventHandler = null, System.Action dismissEventHandler = null, string yesText = "Yes")
	{

		// Returns the dialog so that callers can work with it further. Yes hides and then runs
		// yesEventHandler; No and close are wired only when a dismiss handler is given.
		Dialog dialog = new MessageDialog(title, subtitle, "No", yesText);
		if (dismissEventHandler != null) {
			var h = new System.Action(() => { Hide(dismissEventHandler);});
			dialog.close += h;
			dialog.left += h;
		}
		dialog.right += () => { Hide(yesEventHandler); };
		ShowDialog(dialog, true);

		return dialog;
	}

	
	
	public void ShowIMRefreshPopup()
	{
		Dialog dialog = new MessageDialog("Instant chat updates disabled",
				"Please enable the \"Chat messages\" notifications setting in order to receive chat updates in real-time.",
				"Settings",
				"Refresh");

		// Settings and Refresh each hide first and act in the continuation.
		dialog.left += () => Hide(() => Zomon.Instance.ShowSettings());
		dialog.right += () => Hide(() => new GetIMConversations().Send());

		ShowDialog(dialog, false);
	}
	public void ShowIMMessageOptions(IMConversation conversation)
	{
		string blockBtnCaption = conversation.blocked ? "Unblock" : "Block";

		Dialog dialog = new MessageDialog("Chat options", 
				String.Format("Choose an action for your chat with {0}:", conversation.name),
				blockBtnCaption,
				"Delete");

		// The caption is fixed at build time, but blocked is read on click: a blocked chat is
		// offered unblocking, otherwise blocking, and each confirmation sends BlockIMConversation
		// with the new state.
		dialog.left += () => {
			if(conversation.blocked)
			{
				ShowConfirmDialog(String.Format("Unblock {0}", conversation.name),
						String.Format("Do you want to unblock {0}?", conversation.name),
						() => new BlockIMConversation(conversation.id, false).Send(),
						yesText: "Yes");

			} else {
				ShowConfirmDialog(String.Format("Block {0}", conversation.name),
						String.Format("If you block a player you will no longer receive messages from him."),
						() => new BlockIMConversation(conversation.id, true).Send(),
						yesText: "Yes");

			}
		};

		dialog.right += () => {
			// Both buttons of the follow-up dialog hide the popup, send the delete with or without
			// a block, and go back one screen once it is sent.
			System.Action<bool> deleteConversation = (bool withBlock) => {
				Hide();
				var msg = new DeleteIMConversation(conversation, withBlock);
				msg.MessageSent += () => Zomon.Instance.Back();
				msg.Send();
			};

			Dialog deleteChatDialog = new MessageDialog("Delete chat", 
					String.Format("Do yo want to delete the chat with {0}?", conversation.name),
					"Block & Del",
					"Delete");
			
			deleteChatDialog.left += () => deleteConversation(true);
			deleteChatDialog.right += () => deleteConversation(false);

			ShowDialog(deleteChatDialog, true);
		};

		ShowDialog(dialog, false);
	}

	public void ShowCaptureDialog(Creature creature)
	{
		Dialog dialog = new CaptureDialog(creature);
		ShowDialog(dialog, false);
	}

	void ShowNotEnoughBallsDialog(Goodie goodie, CaptureDialog d)
	{
		// Each handler passed along reopens the capture dialog for the same creature. If jewels
		// cover the price, the flow goes straight to purchase confirmation; otherwise it goes to
		// the jewel shortfall, whose Yes opens the jewels shop.
		var reshowCaptureDialog = new System.Action(() => ShowCaptureDialog(d.creature));
		if (Player.HardCoins < goodie.price)
			Zomon.Popup.NotEnoughHardCoins(goodie.price - Player.HardCoins, 
				() => Zomon.Popup.ShowJewelsShopDialog(reshowCaptureDialog, reshowCaptureDialog), 
				reshowCaptureDialog);
		else
			Zomon.Popup.ShowConfirmGoodiePurchase(goodie, reshowCaptureDialog, reshowCaptureDialog);
	}

    public void ShowJewelsShopDialog(System.Action purchaseCompletedHandler = null, System.Action dismissHandler = null)
    {
        JewelsShopDialog dialog = new JewelsShopDialog(purchaseCompletedHandler, dismissHandler);
        ShowDialog(dialog, false);
    }

    public void ShowMachineDialog(Machine machine)
	{
		Dialog dialog = new MachineDialog(machine);
		ShowDialog(dialog, false);
	}

	public void UpdateMachineDialog()
	{
		// Re-renders in place by calling Show on the existing panel, and only when the current
		// dialog is a MachineDialog; otherwise nothing happens.
		MachineDialog dialog = this.currentDialog as MachineDialog;
		if (dialog != null)
		{
			Transform dialogTransform = frame.Find(dialog.objectName);
			dialog.Show(dialogTransform);
		}
	}

	public void ShowUseItemDialog(ItemInstance instance)
	{
		Dialog dialog = new UseItemDialog(instance);
		ShowDialog(dialog, false);
	}

	public void ShowConfirmUsePotion(ItemInstance item, CreatureInstance instance)
	{
		Dialog dialog = new ConfirmUsePotionDialog(item, instance);
		ShowDialog(dialog, false);
	}

	public void ShowConfirmUseDust(ItemInstance item, CreatureInstance instance)
	{
		Dialog dialog = new ConfirmUseDustDialog(item, instance);
		ShowDialog(dialog, false);
	}

	public void ConfirmUseItemPressableButton_PointerDown(BaseEventData data)
	{
		// Precondition: the current dialog must be a ConfirmUseItemDialog, because the as cast
		// otherwise yields null and the call fails; the PointerUp forwarder below has the same
		// rule.
		ConfirmUseItemDialog dialog = this.currentDialog as ConfirmUseItemDialog;
		dialog.PressableButton_PointerDown(data);
	}
	
	public void ConfirmUseItemPressableButton_PointerUp(BaseEventData data)
	{
		ConfirmUseItemDialog dialog = this.currentDialog as ConfirmUseItemDialog;
		dialog.PressableButton_PointerUp(data);
	}

	public void ShowChangeNameDialog() {
		Dialog dialog = new ChangeNameDialog();
		ShowDialog(dialog, false);
	}

	public void ShowDailyRewards()
	{
		DailyRewardsDialog dialog = new DailyRewardsDialog();
		ShowDialog(dialog, false);
	}

	public void ShowMidasHandDialog(Goodie goodie, int[] hands)
	{
		// If the popup is active and already shows a Midas hand dialog, the new hand is dealt into
		// the existing panel instead of opening another dialog.
		if (this.gameObject.activeSelf && this.currentDialog is MidasHandDialog)
		{
			Transform dialogTransform = frame.Find(currentDialog.objectName);
			 ((MidasHandDialog)this.currentDialog).NewHand(dialogTransform, goodie, hands);
		}
		else
		{
			ShowDialog(new MidasHandDialog(goodie, hands), false);
		}
	}

	public void ShowVIPLevels()
	{
		ShowDialog(new VIPLevelsDialog(), true);
	}

	public void ShowVIPLevelUp()
	{
		ShowDialog(new VIPLevelUpDialog(), false);
	}

    public void ShowAncientRuinsDialog()
    {
        ShowDialog(new AncientRuinsDialog(), false);
    }

    public void ShowAncientRuinsDifficultyDialog(DungeonAncientRuin dungeon)
    {
        ShowDialog(new AncientRuinsDifficultyDialog(dungeon), true);
    }

	public void ShowColiseumChestRewardsDialog(List<Prize> prizes)
	{
		ShowDialog(new ColiseumRewardsDialog(prizes), false);
	}
}
