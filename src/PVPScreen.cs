/*
 * Drives the PvP screen: on enable it asks the server for opponents, enters a searching state, and
 * fills the rank, team, opponent, energy and season widgets from the static Player data.
 * OpponentsListReceived clears the searching flag and redraws the three foe slots. Update re-runs
 * the energy and season countdowns about once per second, and the energy countdown requests a new
 * list once the refill time has passed. Button handlers check energy, hard coins, dice and legend
 * rank before they send purchase, refresh or battle requests or switch screens. The
 * searchingOpponents flag is shared by these paths, so a pending request stops the countdown from
 * sending another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PVPScreen : MonoBehaviour
{
	[Header("GUI Components")]
	public List<Transform> teamContainers;
	public List<Transform> foeContainers;
	public Text searchingLabel;
	
	public HorizontalScrollSnap teamScroller;
	public Text pvpCoinsLabel;
	public Transform playerRankFrame;
	public Text refreshButtonLabel;
	public Text battlesLabel;
	public Text nextBattleLabel;
	public Text leagueTitleLabel;
	public Text leagueRemainingLabel;
	public Image leagueBackground;
	public GameObject refillButton;
	public RectTransform leaderboardsButton;

	[Header("Ranks")]
	public List<Sprite> rankBackgrounds;
	public Sprite rankLegendSmall;
	public List<int> rankStars;	//list of star count for each rank
	public Sprite rankStar;
	public List<Sprite> leagueBackgrounds;

	/// <summary>
	/// True from the moment a GetPVPOpponents request is sent until OpponentsListReceived runs.
	/// While it is true, the foe slots show their wait markers and the energy countdown sends no
	/// further request.
	/// </summary>
	private bool searchingOpponents;
	/// <summary>
	/// Accumulates frame time so that Update redraws the countdowns roughly once per second instead
	/// of every frame.
	/// </summary>
	private float timeSinceLastUpdate;
	
	//Called when this screen is shown
	void OnEnable()
	{
		// Without the game singleton no request is sent and no widget is filled.
		if(Zomon.Instance == null)return;
		
		new GetPVPOpponents().Send();
		// The flag is set before UpdateOpponents so the foe slots start in their waiting state.
		searchingOpponents = true;
		
		UpdatePlayerRank();
		UpdatePlayerTeams();
		UpdateOpponents();
		UpdateBattleLabels();
		UpdateLeagueTitle();
		
		pvpCoinsLabel.text = string.Format("{0:n0}", Player.PVPCoins);
		refreshButtonLabel.text = string.Format("{0:n0}  Refresh", GameVar.Instance.priceRefreshPvpOpponents);
		
		Text refillPriceLabel = refillButton.GetComponentInChildren<Text>();
		if(GameVar.Instance != null && refillPriceLabel != null)
		{
			Goodie pvpRefill = null;
			// The refill price comes from the goodie catalog under this code; if the goodie is
			// missing, the label falls back to plain text.
			Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("pvp_energy_refill", out pvpRefill);
			if(pvpRefill != null)
			{
				refillPriceLabel.text = string.Format("{0:n0}  Refill", pvpRefill.price);
			}
			else
			{
				refillPriceLabel.text = "Refill";
			}
		}
	}

	private void UpdateLeagueTitle()
	{		
		leagueTitleLabel.text = Player.PVPSeasonName;
		
		TimeSpan timeLeft = Player.PVPSeasonExpirationTime - DateTime.Now;	//Calculate remaining time
		// Each unit is derived from the total whole seconds on its own, not as a remainder, so
		// hoursLeft is the total hours. For example, 50 hours is 180000 s, so minutesLeft is 3000,
		// which is above 2880, giving "Ends in 2 days". 30 hours gives 1800 minutes, which is
		// "Ends in 1 day", and 45 min 30 s gives "Ends in 45:30".
		int daysLeft = (int)timeLeft.TotalSeconds / 86400;
		int hoursLeft = (int)timeLeft.TotalSeconds / 3600;
		int minutesLeft = (int)timeLeft.TotalSeconds / 60;
		int secondsLeft = (int)timeLeft.TotalSeconds % 60;
		
		// After expiry both values are zero or negative, because C# % keeps the sign of the
		// dividend, so the label is blanked.
		if(minutesLeft <= 0 && secondsLeft <= 0)leagueRemainingLabel.text = string.Empty;
		else if(minutesLeft > 2880)leagueRemainingLabel.text = "Ends in " + daysLeft + " days";
		else if(minutesLeft > 1440)leagueRemainingLabel.text = "Ends in 1 day";
		else if(minutesLeft > 120)leagueRemainingLabel.text = "Ends in " + hoursLeft + " hours";
		else if(minutesLeft > 60)leagueRemainingLabel.text = "Ends in 1 hour";
		else leagueRemainingLabel.text = string.Format("Ends in {0:D2}:{1:D2}", minutesLeft, secondsLeft);
		
		if(Player.PVPSeasonType == null)Player.PVPSeasonType = string.Empty;	//Just in case string is null
		// The season letter is matched case-insensitively against fixed indices of
		// leagueBackgrounds, so that list needs at least four sprites. An empty or unknown letter
		// uses index 1.
		switch(Player.PVPSeasonType.ToLower())
		{ 
			case "f" :{leagueBackground.sprite = leagueBackgrounds[2];}break;
			case "w" :{leagueBackground.sprite = leagueBackgrounds[3];}break;
			case "a" :{leagueBackground.sprite = leagueBackgrounds[0];}break;
			default: {leagueBackground.sprite = leagueBackgrounds[1];}break;
		}
	}
	
	private void UpdateBattleLabels()
	{
		// The refill button appears only when energy is exactly zero.
		refillButton.gameObject.SetActive(Player.PVPEnergy == 0);
		if(Player.PVPEnergy == Player.PVPEnergyMax)
		{	//Full energy
			battlesLabel.text = string.Format("{0}/{0}",Player.PVPEnergyMax);
			nextBattleLabel.text = string.Empty;
		}
		else
		{
			if(Player.PVPEnergy == 0)
			{
				battlesLabel.text = string.Format("<color=\"red\">0</color>/{0}",Player.PVPEnergyMax);
			}
			else
			{
				battlesLabel.text = string.Format("{0}/{1}",Player.PVPEnergy, Player.PVPEnergyMax);
			}
			TimeSpan timeLeft = Player.PVPEnergyRefillTime - DateTime.Now;	//Calculate remaining time
			// These give the time until the next energy point as mm:ss. For example, 125 s left
			// shows "Next in 02:05".
			int minutesLeft = (int)timeLeft.TotalSeconds / 60;
			int secondsLeft = (int)timeLeft.TotalSeconds % 60;
			
			// Once the refill time has passed, the timer is clamped to 00:00 and a fresh opponent
			// list is requested. The flag is set first so the next per-second tick does not send a
			// duplicate.
			if(timeLeft.TotalSeconds < 0)
			{
				minutesLeft = secondsLeft = 0;
				if(!searchingOpponents)
				{
					searchingOpponents = true;
					new GetPVPOpponents().Send();	//Refresh the opponents' list
				}
			}
			nextBattleLabel.text  = string.Format("Next in {0:D2}:{1:D2}", minutesLeft, secondsLeft);
		}
	}
	
	private void UpdatePlayerRank()
	{
		// Rank 0 is the legend tier. The leaderboards button is drawn dimmed unless the legend
		// rank is positive, matching the check in LeaderboardsButtonPressed.
		UpdatePlayerRank(playerRankFrame, Player.PVPRank, Player.PVPLegendRank, Player.PVPRankStars, false);
		if(Player.PVPLegendRank > 0)
		{
			leaderboardsButton.GetComponentInChildren<Image>().color = Color.white;
			leaderboardsButton.GetComponentInChildren<Text>().color = Color.white;
		}
		else
		{
			leaderboardsButton.GetComponentInChildren<Image>().color = Color.gray;
			leaderboardsButton.GetComponentInChildren<Text>().color =  new Color(1,1,1,0.5f);
		}
	}
	
	/// <summary>
	/// Shared renderer for the player's own rank frame and for each foe's small badge. The root
	/// must have children named "Background", "Label" and "Legend Rank"; "Legend FX" is optional.
	/// </summary>
	private void UpdatePlayerRank(Transform root, int rank, int rankLegend, int rankStars, bool small)
	{
		Image background = root.Find("Background").GetComponent<Image>();
   		Text label = root.Find("Label").GetComponent<Text>();
		Text rankLabel = root.Find("Legend Rank").GetComponent<Text>();
		Transform legendFX = root.Find("Legend FX");
		
		//Clear current stars
		for(int i = 0; i < root.childCount;i++)
		{
			Transform child = root.GetChild(i);
			if(child.name == "Star")
			{
				Destroy(child.gameObject);
			}
		}
		
		// Legend tier: shows the small or the large legend sprite and the legend number, for
		// example "Legend rank 1,234", and turns on the legend effect.
		if(rank == 0)
		{
			background.sprite = small ? rankLegendSmall : rankBackgrounds[0];
			label.text = string.Empty;
			rankLabel.text = string.Format(small ? "Legend {0:n0}" : "Legend rank {0:n0}", rankLegend);
			if(legendFX != null)legendFX.gameObject.SetActive(true);
		}
		else
		{
			// A rank with no matching background sprite leaves the frame as it was, apart from the
			// stars already cleared above.
			if(rank < rankBackgrounds.Count)
			{
				background.sprite = rankBackgrounds[rank];
				
				for(int i=0; i < rankStars ;i++)
				{
					GameObject star = new GameObject();
					Image starImg = star.AddComponent<Image>();
					starImg.sprite = rankStar;
					
					star.transform.SetParent(root, false);
					star.GetComponent<RectTransform>().sizeDelta = rankStar.rect.size * 2;
					// Each star is twice its sprite's size and placed 81 units to the right of the
					// previous one. Stars 0, 1 and 2 land at x = 1, 82 and 163.
					star.GetComponent<RectTransform>().anchoredPosition = new Vector2(81 * i + 1, 7);
					star.name = "Star";
				}
				
				label.text = rank.ToString();
				if(legendFX != null)legendFX.gameObject.SetActive(false);
				rankLabel.text = string.Empty;
			}
		}
	}
	
	public void UpdatePlayerTeams()
	{
		// Teams are only redrawn while the screen itself is active.
		if(!gameObject.activeSelf)return;
		
		// Draws five teams, each with four creature slots and five dice slots. A null team is
		// replaced by an empty Team and stored back into Player.Teams.
		for(int i=0; i < 5 ;i++)
		{
			Team team = Player.Teams[i];
			if(team == null)
			{
				Player.Teams[i] = team = new Team();
			}
			
			//TEAM SLOTS
			for(int j=0; j < 4 ;j++)
			{
				Transform container = teamContainers[i].Find("Team Slot "+j);
				Text[] labels = container.GetComponentsInChildren<Text>(true);
				Text label = labels != null && labels.Length > 0 ? labels[0] : null;
				if(label == null)
				{
					Debug.LogWarning("Slot "+container.gameObject.name+" contains no label");
				}
				
				// A slot is drawn only if its member id is positive, is in the inventory and has a
				// known creature spec. Any other case falls through to the clearing code below.
				if(team.members.Length > j && team.members[j] > 0)
				{
					CreatureInstance creature;
					if(Player.Inventory.TryGetValue(team.members[j], out creature))
					{
						Creature spec;
						if(Creature.byId.TryGetValue(creature.zomonId, out spec))
						{
							CreatureIconBuilder.Update(container.gameObject, creature);
							HoldButton hold = container.GetComponentInChildren<HoldButton>();
							if(hold != null)
							{
								// Old hold actions are removed first so that repeated redraws do
								// not stack several viewers on one hold.
								hold.ClearHoldActions();
								hold.onHold += delegate() {
									Zomon.Instance.ShowCreatureViewer(creature);
								};
							}
							if(label != null)label.text = "Lv."+creature.level;
							// Skips the clearing step for a slot that was filled.
							continue;
						}
					}					
				}
				
				CreatureIconBuilder.Update(container.gameObject);	//Clear the slot
				if(label != null)label.text = string.Empty;
			}
			
			//DICE SLOTS
			for(int j=0; j < 5 ;j++)
			{
				// Dice slot children are numbered from 1, while creature slots are numbered from
				// 0.
				Transform containerDice = teamContainers[i].Find("Dice Team Slot "+(j+1));
				Image diceImg = containerDice.transform.Find("Dice").GetComponent<Image>();
				Image diceFrame = containerDice.transform.Find("Frame").GetComponent<Image>();
				Image diceRarity = containerDice.transform.Find("Rarity").GetComponent<Image>();
				
				Dice dice = null;
				// A slot that is empty, missing from the array or has an unknown code is shown as
				// a transparent image with an unknown-type frame and no rarity badge.
				if(team.dice.Length > j && !string.IsNullOrEmpty(team.dice[j]))
				{
					Dice.byCode.TryGetValue(team.dice[j],out dice);
				}
				if(dice == null)
				{
					diceRarity.gameObject.SetActive(false);
					diceImg.color = Color.clear;
					diceFrame.sprite = DiceIconBuilder.GetSpriteFrame(Dice.Type.UNKNOWN);
				}
				else
				{					
					if(!string.IsNullOrEmpty(dice.icon))
					{
						diceImg.sprite = Resources.Load<Sprite>("dice/"+dice.icon);
					}
					diceRarity.sprite = DiceIconBuilder.GetSpriteRarity(dice.rarity);
					diceFrame.sprite = DiceIconBuilder.GetSpriteFrame(dice.type);
					diceRarity.gameObject.SetActive(true);
					diceImg.color = Color.white;
				}
				
				// Slots at or beyond the unlocked count get the locked sprite, overriding any die
				// drawn above. With TeamDiceSlots set to 3, slots 3 and 4 are locked.
				if(j >= Player.TeamDiceSlots)
				{
					diceImg.sprite = Resources.Load<Sprite>("dice/locked");
					diceImg.color = Color.white;
				}
			}
		}
	}
	
	private void UpdateOpponents()
	{
		// While searching, all three foe slots hide their contents and show only their wait
		// marker.
		if(searchingOpponents)
		{
			searchingLabel.gameObject.SetActive(true);
			for(int i=0; i < 3 ;i++)
			{
				foeContainers[i].Find("Slot").gameObject.SetActive(false);
				foeContainers[i].Find("Rank").gameObject.SetActive(false);
				foeContainers[i].Find("Label").gameObject.SetActive(false);
				foeContainers[i].Find("Button").gameObject.SetActive(false);
				foeContainers[i].Find("Wait").gameObject.SetActive(true);
			}
		}
		else
		{
			searchingLabel.gameObject.SetActive(false);
			for(int i=0; i < 3 ;i++)
			{
				User foe = null;
				// If fewer than three opponents are known, the remaining slots are left empty.
				if(Player.Opponents.Count > i)
				{
					foe = Player.Opponents[i];
				}
				
				if(foe == null)
				{
					foeContainers[i].Find("Slot").gameObject.SetActive(false);
					foeContainers[i].Find("Rank").gameObject.SetActive(false);
					foeContainers[i].Find("Label").gameObject.SetActive(false);
					foeContainers[i].Find("Button").gameObject.SetActive(false);
				}
				else
				{
					Transform iconParent = foeContainers[i].Find("Slot");
					Transform rankparent = foeContainers[i].Find("Rank");
					Transform labelParent = foeContainers[i].Find("Label");
					HoldButton battleBtn = foeContainers[i].Find("Button").GetComponent<HoldButton>();
					
					CreatureIconBuilder.Update(iconParent.gameObject, foe.Leader);
					iconParent.gameObject.SetActive(true);
					rankparent.gameObject.SetActive(true);
					// The badge moves 49 units further left for each unit returned by SizeForRank.
					// A value of 2 gives x = -18 - 98 = -116.
					rankparent.GetComponent<RectTransform>().anchoredPosition = new Vector2(-18 - 49 * Player.SizeForRank(foe.rank), -177);
					
					UpdatePlayerRank(rankparent, foe.rank, foe.rankLegend, foe.rankStars, true);
					
					labelParent.gameObject.SetActive(true);
					labelParent.GetComponentsInChildren<Text>(true)[0].text = foe.userName;
					if(iconParent.GetComponentInChildren<Text>() != null)
					{
						iconParent.GetComponentInChildren<Text>().text = "Lv."+(foe.Leader != null ? foe.Leader.level.ToString() : "??");
					}
					
					//allow battle button
					battleBtn.gameObject.SetActive(true);
					battleBtn.transform.Find("Background").gameObject.SetActive(true);
					battleBtn.transform.Find("Label").gameObject.SetActive(true);
					battleBtn.transform.Find("Wait").gameObject.SetActive(false);
					battleBtn.GetComponent<HoldButton>().enabled = true;
					
					HoldButton holdCreature = iconParent.GetComponentInChildren<HoldButton>();
					if(holdCreature != null)
					{
						// A for loop shares one index variable across all iterations, so it is
						// copied here; otherwise every lambda would see the final value 3.
						int creatureIndex = i;
						holdCreature.ClearHoldActions();
						CreatureInstance leader = foe.Leader;
						// Old listeners are removed first so that a redraw does not make one click
						// start several fights.
						holdCreature.onClick.RemoveAllListeners();
						holdCreature.onClick.AddListener(() => {
							FightButtonPressed(creatureIndex);
						});
						
						holdCreature.onHold += delegate() {
							Zomon.Instance.ShowCreatureViewer(leader);
						};
					}
				}
				
				// The wait marker is turned off in both branches once the list has been drawn.
				foeContainers[i].Find("Wait").gameObject.SetActive(false);
			}
			
		}
	}
	
	public void OpponentsListReceived()
	{
		// Ends the searching state before redrawing, so UpdateOpponents takes its filled-slot
		// branch. The tutorial is notified only after the slots are drawn.
		searchingOpponents = false;
		UpdateOpponents();
		
		if(Tutorial.Active)
		{
			Tutorial.Instance.PVPOpponentsReceived();
		}
	}
	
	public void RefillButtonPressed()
	{	//Buy an energy pack
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		Goodie refill = null;
		
		// Uses the same goodie code as the refill label in OnEnable. If that goodie is missing, an
		// apology dialog is shown instead.
		Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("pvp_energy_refill", out refill);
		if(refill == null)
		{
			Zomon.Popup.ShowMessageDialog("Product not available","Sorry, the refill is not available at the moment!", null);
			return;
		}
		
		//Check hard coins for purchase
		if(Player.HardCoins >= refill.price)
		{
			Popup.MessageDialog message = new Popup.MessageDialog(
				"Refill your lifes",
				"Refill your entire life pool and keep fighting!", 
				refill.formattedPrice,
				"No", 
				null
				);
			message.width = 800;
			// The left button carries the price and confirms the purchase. It shows a spinner, and
			// the popup is closed only by the purchase callback.
			message.left += delegate() {
				message.ShowRotatingIcon(0);
				new PurchaseGoodie(refill, delegate() { Zomon.Popup.Hide(); }, 1).Send();
			};
			
			Zomon.Popup.ShowDialog(message);
		}
		else
		{
			//Player doesnt have enough coins... Show message dialog with buying options
			Zomon.Popup.NotEnoughHardCoins(refill.price - Player.HardCoins);
		}
	}
	
	public void RefreshButtonPressed()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		
		//Check hard coins for purchase
		if(Player.HardCoins >= GameVar.Instance.priceRefreshPvpOpponents)
		{
			
			// The price is read from GameVar both for the coin check and for the dialog text, so
			// the two always agree.
			Popup.MessageDialog message = new Popup.MessageDialog(
				"Refresh rivals list",
				string.Format("Scary rivals? Refresh this list for {0:n0} jewels, and try your luck with three new ones!", GameVar.Instance.priceRefreshPvpOpponents),
				Goodie.FormatPrice(GameVar.Instance.priceRefreshPvpOpponents, Goodie.GoodieCurrency.HARD_COINS),
				"No",
				null
				);
			message.width = 800;
			// On confirm, the screen returns to the searching state right away, so stale opponents
			// cannot be tapped while the new list loads.
			message.left += delegate() {	//Refresh the list
				Zomon.Popup.Hide();
				new GetPVPOpponents(true).Send();
				searchingOpponents = true;
				UpdateOpponents();	//Clean for searching state
			};
			
			Zomon.Popup.ShowDialog(message);
		}
		else
		{
			//Player doesnt have enough coins... Show message dialog with buying options
			Zomon.Popup.NotEnoughHardCoins(GameVar.Instance.priceRefreshPvpOpponents - Player.HardCoins);
		}
	
	}
	
	public void ChatButtonPressed(int foeIndex)
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		// Guards against an index past the opponent list or a null entry.
		if(Player.Opponents.Count <= foeIndex || Player.Opponents[foeIndex] == null)
		{
			Debug.LogError("Attempt to chat with non-existing foe "+foeIndex);
			return;
		}
		
		int userID = Player.Opponents[foeIndex].userId;
		new GetIMMessages(userID).Send();
	}
	
	public void FightButtonPressed(int foeIndex)
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		if(Player.Opponents.Count <= foeIndex || Player.Opponents[foeIndex] == null)
		{
			Debug.LogError("Attempt to fight non-existing foe "+foeIndex);
			return;
		}
		
		// With no energy left, a fight tap opens the refill purchase flow instead.
		if(Player.PVPEnergy == 0)
		{
			RefillButtonPressed();
			return;
		}
		
		// The team used is the scroller's current page, used directly as the index into
		// Player.Teams.
		int teamIndex = teamScroller.GetCurrentPage();
		if(Player.Teams[teamIndex].DiceCount == 0)
		{
			Zomon.Popup.ShowMessageDialog("No dice!", "Please assign some die to your team before a fight!", null);
			return;
		}
		
		//Button to busy state
		Transform battleBtn = foeContainers[foeIndex].Find("Button");
		battleBtn.gameObject.SetActive(true);
		battleBtn.Find("Background").gameObject.SetActive(false);
		battleBtn.Find("Label").gameObject.SetActive(false);
		battleBtn.Find("Wait").gameObject.SetActive(true);
		battleBtn.GetComponent<HoldButton>().enabled = false;
				
		new BattlePVP(Player.Opponents[foeIndex], teamIndex).Send();
		Zomon.BattleScene.LoadBackground("Coliseum");
	}
	
	public void LeaderboardsButtonPressed()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		if(Player.PVPLegendRank > 0)
		{
			Zomon.Instance.ShowScreen(Zomon.Screen.PVP_LEADERBOARDS);
		}
		else
		{
			Zomon.Popup.ShowMessageDialog("Not reached yet!", "Reach Legend rank to fight the best players and get amazing daily prizes!", null);
		}
	}
	
	public void RewardsButtonPressed()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		Zomon.Instance.ShowScreen(Zomon.Screen.PVP_REWARDS);
	}

	public void LeagueRulesButtonPressed()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		// The topic is set before the screen is shown so the help screen opens on the league
		// section.
		Zomon.HelpContentsScreen.topicSelected = "League";
		Zomon.Instance.ShowScreen(Zomon.Screen.HELP_CONTENTS);
	}
	
	public void TeamSlotPressed(int teamIndex, int slotIndex)
	{
		Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
		Zomon.Instance.SelectTeamMember(teamIndex, slotIndex);
	}
	
	public void TeamDicePressed(int teamIndex, int diceIndex)
	{
		// Tapping a locked dice slot offers to buy the next slot. With 3 slots unlocked, the
		// goodie code is "dice_slot_2"; if no such goodie exists, nothing happens.
		if(diceIndex >= Player.TeamDiceSlots)
		{
			Goodie diceSlotGoodie;
			if(Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("dice_slot_"+(Player.TeamDiceSlots-1), out diceSlotGoodie))
			{
				Zomon.Popup.ShowBuyDiceSlotDialog(diceSlotGoodie);
			}
		}
		else
		{
			Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
			Zomon.Instance.SelectTeamDice(teamIndex, diceIndex);
		}
	}
	
	void Update()
	{
		if(Tutorial.Active)
		{
			// Width over height: a 1080x1600 screen gives 0.675, which lifts the contents to y =
			// 140 during the tutorial; narrower screens keep y = 0.
			float camR = (float)Screen.width/(float)Screen.height;
			if(camR > 0.6f)
			{
				transform.Find("Bottom/Contents").GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 140, 0);
			}
			else
			{
				transform.Find("Bottom/Contents").GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 0, 0);
			}
		}
		
		timeSinceLastUpdate += Time.deltaTime;
		if(timeSinceLastUpdate > 1.0f)
		{
			UpdateBattleLabels();
			UpdateLeagueTitle();
			// Only whole seconds are removed, so the leftover fraction carries over. For example,
			// 1.03 becomes 0.03.
			timeSinceLastUpdate -= Mathf.Floor(timeSinceLastUpdate);
		}
	}
	
	void OnDisable()
	{
		if(Tutorial.Active)
		{
			//Restore default anchor
			transform.Find("Bottom/Contents").GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 35, 0);
		}
	}
}
