/*
 * Drives the coliseum screen, which shows the player's teams and dice, a vertical list of levels
 * with foe teams and chests, the restart counters and the coin balance. OnEnable sets loading,
 * sends a GetColiseum request and draws wait placeholders. GetColiseumReceived clears loading, and
 * UpdateAll then redraws labels, teams and levels from Coliseum.Instance. Restarts and chest
 * openings also send a request and show a wait state until a received callback arrives.
 * currentChest remembers the level row whose chest is being opened until its reply comes back, and
 * Update refreshes the restart countdown and coin labels every frame.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using UnityEngine.UI;

public class ColiseumScreen : MonoBehaviour
{
    [Header("GUI Components")]
    public List<Transform> teamContainers;
    public HorizontalScrollSnap teamScroller;

    public Text coliseumCoinsLabel;
    public Text coinsExpiresLabel;
    public Transform coinsExpiresPanel;

    /// <summary>
    /// Kept hidden and used only as a source for the "Dead" and "Health Bar" children, which are
    /// copied into slots that lack them.
    /// </summary>
    public Transform teamSlotPrefab;
    public Transform waitTeam;
    public Transform teamContainer;
    public Transform teamLeftArrow;
    public Transform teamRightArrow;

    public Text restartsLabel;
    public Text freeRestartsLabel;
    public Button restartButton;
    public Button restartFreeButton;

    /// <summary>
    /// A hidden template row that is cloned once per coliseum level in UpdateLevels.
    /// </summary>
    public Transform levelPrefab;
    public Transform waitLevels;
    public Transform levelsContents;

    /// <summary>
    /// True from sending GetColiseum until GetColiseumReceived. While it is set, the Update methods
    /// show wait objects instead of reading coliseum data.
    /// </summary>
    private bool loading = false;
    /// <summary>
    /// The level row whose chest request is pending. It is set by OpenChestButtonPressed and reset
    /// to null by GetColiseumChestReceived.
    /// </summary>
    private Transform currentChest;

    private void OnEnable()
    {
        // Without Zomon.Instance, no request is sent and nothing is drawn.
        if (Zomon.Instance == null)
        {
            return;
        }

        // Set before the redraw calls so that all three draw their waiting state.
        loading = true;
        new GetColiseum().Send();

        UpdatePlayerTeams();
        UpdateLevels();
        UpdateColiseumLabels();
    }

    private void UpdateFreeRestartsLabel()
    {
        // The countdown appears only when every daily free restart is used and the next free date
        // is still ahead. For example, with an allowance of 3, 3 used and a date one hour away, it
        // shows "Free restart in ..."; in every other case it shows the generic text.
        if (Coliseum.Instance != null && Coliseum.Instance.freeRestartsUsed >= Player.VIPLevel.dailyColiseumRestarts && Coliseum.Instance.freeRestartDate > DateTime.Now)
        {
            this.freeRestartsLabel.text = "Free restart in " + Coliseum.Instance.freeRestartDate.ToRelativeDateString();
        }
        else
        {
            this.freeRestartsLabel.text = "Free daily restarts";
        }

        // The coin balance is also written here, so the per-frame Update keeps it current.
        this.coliseumCoinsLabel.text = string.Format("{0:n0}", Player.ColiseumCoins);

        // The expiry panel is hidden when there is no maintenance time. Once that time has passed,
        // the label is pinned at "00:00".
        if (Player.Maintenance == null)
        {
            this.coinsExpiresPanel.gameObject.SetActive(false);
        }
        else
        {
            this.coinsExpiresPanel.gameObject.SetActive(true);

            if (Player.Maintenance != null && Player.Maintenance.Value < DateTime.Now)
            {
                this.coinsExpiresLabel.text = "00:00";
            }
            else
            {
                this.coinsExpiresLabel.text = Player.Maintenance.Value.ToRelativeDateString();
            }
        }
    }

    private void UpdateColiseumLabels()
    {
        // While loading, all restart controls are hidden and the level wait indicator is shown.
        if (loading)
        {
            this.restartsLabel.gameObject.SetActive(false);
            this.freeRestartsLabel.gameObject.SetActive(false);
            this.restartButton.gameObject.SetActive(false);
            this.restartFreeButton.gameObject.SetActive(false);
            this.waitLevels.gameObject.SetActive(true);
        }
        else
        {
            this.coliseumCoinsLabel.text = string.Format("{0:n0}", Player.ColiseumCoins);

            this.restartsLabel.gameObject.SetActive(true);
            this.freeRestartsLabel.gameObject.SetActive(true);
            UpdateFreeRestartsLabel();

            // When the allowance is used up, the counter shows a red 0. The free button is still
            // used if restartPrice is 0; otherwise the paid button shows the price, for example
            // "1,000 Restart".
            if (Coliseum.Instance.freeRestartsUsed >= Player.VIPLevel.dailyColiseumRestarts)
            {
                this.restartsLabel.text = string.Format("<color=\"red\">0</color>/{0}", Player.VIPLevel.dailyColiseumRestarts);
                if (Coliseum.Instance.restartPrice == 0)
                {
                    this.restartFreeButton.gameObject.SetActive(true);
                }
                else
                {
                    this.restartButton.transform.Find("Label").GetComponent<Text>().text = string.Format("{0:n0} Restart", Coliseum.Instance.restartPrice);
                    this.restartButton.gameObject.SetActive(true);
                }
            }
            else
            {
                // Shows remaining over allowance, for example an allowance of 3 with 1 used gives
                // "2/3".
                this.restartsLabel.text = string.Format("{0}/{1}", Player.VIPLevel.dailyColiseumRestarts - Coliseum.Instance.freeRestartsUsed, Player.VIPLevel.dailyColiseumRestarts);
                this.restartFreeButton.gameObject.SetActive(true);
            }
        }
    }

    public void UpdatePlayerTeams()
    {
        // This method is public and is skipped while this object is itself inactive.
        if (!gameObject.activeSelf)
        {
            return;
        }

        teamSlotPrefab.gameObject.SetActive(false);

        if (loading)
        {
            waitTeam.gameObject.SetActive(true);
            teamLeftArrow.gameObject.SetActive(false);
            teamRightArrow.gameObject.SetActive(false);
            teamContainer.gameObject.SetActive(false);
        }
        else
        {
            this.waitTeam.gameObject.SetActive(false);
            this.teamContainer.gameObject.SetActive(true);

            Coliseum.ColiseumPlayerTeam[] teams;

            // When the coliseum already holds a playerTeam, only that team and its dice are shown
            // and scrolling is turned off. Otherwise every player team is wrapped and can be
            // browsed, and the scroller page later picks the team sent to battle.
            if (Coliseum.Instance.playerTeam != null)
            {
                teamScroller.gameObject.GetComponent<ScrollRect>().enabled = false;
                teamScroller.enabled = false;

                teams = new Coliseum.ColiseumPlayerTeam[1];
                teams[0] = new Coliseum.ColiseumPlayerTeam(Coliseum.Instance.playerTeam, Coliseum.Instance.playerDice);
            }
            else
            {
                teamScroller.gameObject.GetComponent<ScrollRect>().enabled = true;
                teamScroller.enabled = true;

                teams = new Coliseum.ColiseumPlayerTeam[Player.Teams.Length];
                for (int i = 0; i < Player.Teams.Length; i++)
                {
                    teams[i] = new Coliseum.ColiseumPlayerTeam(Player.Teams[i]);
                }

                teamLeftArrow.gameObject.SetActive(true);
                teamRightArrow.gameObject.SetActive(true);
            }

            // For each team, four creature slots and five dice slots are filled inside the
            // container at the same index.
            for (int teamIndex = 0; teamIndex < teams.Length; teamIndex++)
            {
                Coliseum.ColiseumPlayerTeam team = teams[teamIndex];

                for (int slotIndex = 0; slotIndex < 4; slotIndex++)
                {
                    Transform transform = teamContainers[teamIndex].Find("Team Slot " + slotIndex);

                    GameObject deadGameObject;
                    // If the slot has no "Dead" overlay, it is cloned from the prefab and placed
                    // right after "Creature", so it draws above the creature icon. It is then
                    // hidden.
                    Transform dead = transform.Find("Dead");
                    if (dead == null)
                    {
                        deadGameObject = Instantiate(teamSlotPrefab.Find("Dead").gameObject);
                        deadGameObject.name = "Dead";
                        deadGameObject.transform.SetParent(transform, false);
                        deadGameObject.transform.SetSiblingIndex(transform.Find("Creature").transform.GetSiblingIndex() + 1);
                    }
                    else
                    {
                        deadGameObject = dead.gameObject;
                    }

                    deadGameObject.gameObject.SetActive(false);

                    GameObject healthGameObject;
                    // The health bar is copied in the same way when missing, and is always hidden
                    // on this screen.
                    Transform health = transform.Find("Health Bar");
                    if (health == null)
                    {
                        healthGameObject = Instantiate(teamSlotPrefab.Find("Health Bar").gameObject);
                        healthGameObject.name = "Health Bar";
                        healthGameObject.transform.SetParent(transform, false);
                    }
                    else
                    {
                        healthGameObject = health.gameObject;
                    }

                    healthGameObject.gameObject.SetActive(false);

                    // The first Text found, including inactive ones, serves as the level label.
                    Text[] texts = transform.GetComponentsInChildren<Text>(true);
                    Text slotLabel = (texts != null && texts.Length > 0) ? texts[0] : null;
                    if (slotLabel == null)
                    {
                        Debug.LogWarning("Slot " + transform.gameObject.name + " contains no label");
                    }

                    // A slot is drawn only when a member exists and its zomonId is found in
                    // Creature.byId. An empty slot or an unknown id clears the icon and label.
                    if (team.members.Length > slotIndex && team.members[slotIndex] != null)
                    {
                        CreatureInstance teamMember = team.members[slotIndex];

                        Creature creature;
                        if (Creature.byId.TryGetValue(teamMember.zomonId, out creature))
                        {
                            CreatureIconBuilder.Update(transform.gameObject, teamMember);

                            HoldButton holder = transform.GetComponentInChildren<HoldButton>();
                            if (holder != null)
                            {
                                // Existing hold actions are cleared first, so repeated redraws do
                                // not stack several viewer handlers on the same button.
                                holder.ClearHoldActions();
                                holder.onHold += delegate ()
                                {
                                    Zomon.Instance.ShowCreatureViewer(teamMember, false, false);
                                };
                            }

                            if (slotLabel != null)
                            {
                                slotLabel.text = "Lv." + teamMember.level;
                            }
                        }
                        else
                        {
                            CreatureIconBuilder.Update(transform.gameObject);
                            if (slotLabel != null)
                            {
                                slotLabel.text = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        CreatureIconBuilder.Update(transform.gameObject);
                        if (slotLabel != null)
                        {
                            slotLabel.text = string.Empty;
                        }
                    }
                }

                for (int diceIndex = 0; diceIndex < 5; diceIndex++)
                {
                    // Dice slot names count from 1 while diceIndex counts from 0.
                    Transform transform = teamContainers[teamIndex].Find("Dice Team Slot " + (diceIndex + 1));

                    Image diceImage = transform.Find("Dice").GetComponent<Image>();
                    Image diceFrame = transform.Find("Frame").GetComponent<Image>();
                    Image diceRarity = transform.Find("Rarity").GetComponent<Image>();

                    Dice dice = null;
                    // A missing, empty or unknown dice code leaves dice null. This gives a
                    // transparent image, the UNKNOWN frame and a hidden rarity badge.
                    if (team.dice.Length > diceIndex && !string.IsNullOrEmpty(team.dice[diceIndex]))
                    {
                        Dice.byCode.TryGetValue(team.dice[diceIndex], out dice);
                    }

                    if (dice == null)
                    {
                        diceRarity.gameObject.SetActive(false);
                        diceImage.color = Color.clear;
                        diceFrame.sprite = DiceIconBuilder.GetSpriteFrame(Dice.Type.UNKNOWN);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(dice.icon))
                        {
                            diceImage.sprite = Resources.Load<Sprite>("dice/" + dice.icon);
                        }

                        diceRarity.sprite = DiceIconBuilder.GetSpriteRarity(dice.rarity);
                        diceFrame.sprite = DiceIconBuilder.GetSpriteFrame(dice.type);
                        diceRarity.gameObject.SetActive(true);
                        diceImage.color = Color.white;
                    }

                    // Slots at or beyond Player.TeamDiceSlots get the locked sprite over whatever
                    // was drawn. For example, with 3 slots, indices 3 and 4 show as locked.
                    if (diceIndex >= Player.TeamDiceSlots)
                    {
                        diceImage.sprite = Resources.Load<Sprite>("dice/locked");
                        diceImage.color = Color.white;
                    }
                }
            }
        }
    }

    private void UpdateLevels()
    {
        levelPrefab.gameObject.SetActive(false);

        // Unity's Destroy takes effect at the end of the frame, so childCount does not shrink
        // inside this loop and every old row is removed.
        for (int i = 0; i < levelsContents.childCount; i++)
        {
            Destroy(levelsContents.GetChild(i).gameObject);
        }

        if (loading)
        {
            waitLevels.gameObject.SetActive(true);
        }
        else
        {
            waitLevels.gameObject.SetActive(false);

            // Each row is 350 units tall, and row n is shifted down by 350*(n-1) from the prefab
            // position, so level 3 sits 700 lower.
            float levelHeight = 350;
            for (int levelNumber = 1; levelNumber <= Coliseum.Instance.levels.Length; levelNumber++)
            {
                GameObject level = Instantiate(levelPrefab.gameObject);
                level.name = "Level " + levelNumber;
                level.transform.SetParent(levelsContents.transform, false);
                level.transform.localPosition = level.transform.localPosition + new Vector3(0.0f, -levelHeight * (levelNumber - 1), 0.0f);

                level.transform.Find("Foe Team/Level").GetComponent<Text>().text = string.Format("Lv.{0}", levelNumber);
                level.transform.Find("Foe Team/Wait").gameObject.SetActive(false);

                Button fightButton = level.transform.Find("Foe Team/Button").gameObject.GetComponent<Button>();
                GameObject fightState = level.transform.Find("Foe Team/State").gameObject;

                Transform chest = level.transform.Find("Chest");

                // Copied per iteration because the for variable is shared, so each listener
                // captures its own level number.
                int lvl = levelNumber;
                fightButton.onClick.AddListener(() => FightLevelButtonPressed(lvl, level.transform));
                fightButton.gameObject.SetActive(true);
                // The fight and chest buttons start non-interactable and are enabled only by the
                // current-level state below.
                fightButton.interactable = false;
                fightState.SetActive(false);

                chest.Find("Open").gameObject.SetActive(false);
                chest.Find("Closed").gameObject.SetActive(true);
                chest.Find("State").gameObject.SetActive(false);

                chest.Find("Button").gameObject.SetActive(true);
                Button chestButton = chest.Find("Button").gameObject.GetComponent<Button>();
                chestButton.interactable = false;
                chestButton.onClick.AddListener(() => OpenChestButtonPressed(lvl, level.transform));

                chest.Find("Wait").gameObject.SetActive(false);

                // Rows before currentLevel show "Win" with an opened chest and no buttons. Rows
                // after it keep a disabled fight button and a closed chest.
                if (levelNumber < Coliseum.Instance.currentLevel)
                {
                    // Older levels already won
                    fightButton.gameObject.SetActive(false);
                    fightState.transform.Find("Text").gameObject.GetComponent<Text>().text = "Win";
                    fightState.SetActive(true);

                    chest.Find("Open").gameObject.SetActive(true);
                    chest.Find("Closed").gameObject.SetActive(false);
                    chest.Find("State").gameObject.SetActive(true);

                    chest.Find("Button").gameObject.SetActive(false);
                }
                else if (levelNumber == Coliseum.Instance.currentLevel)
                {
                    // Current level we can play or shows state
                    switch (Coliseum.Instance.levelState)
                    {
                        case Coliseum.LevelState.READY:
                            fightButton.interactable = true;
                            break;

                        case Coliseum.LevelState.WIN:
                            fightButton.gameObject.SetActive(false);
                            fightState.transform.Find("Text").gameObject.GetComponent<Text>().text = "Win";
                            fightState.SetActive(true);
                            chest.Find("Button").gameObject.GetComponent<Button>().interactable = true;
                            break;

                        case Coliseum.LevelState.LOSS:
                            fightButton.gameObject.SetActive(false);
                            fightState.transform.Find("Text").gameObject.GetComponent<Text>().text = "Lost";
                            fightState.SetActive(true);
                            break;
                    }
                }

                // The levels array starts at 0 while levelNumber starts at 1.
                Coliseum.ColiseumLevel coliseumLevel = Coliseum.Instance.levels[levelNumber - 1];
                for (int slotIndex = 0; slotIndex < 4; slotIndex++)
                {
                    Transform transform = level.transform.Find("Foe Team/Content/Team Slot " + slotIndex);

                    // Foe slots beyond the enemy team's length are hidden.
                    if (slotIndex < coliseumLevel.enemyTeam.Length)
                    {
                        Text[] texts = transform.GetComponentsInChildren<Text>(true);
                        Text slotLabel = (texts != null && texts.Length > 0) ? texts[0] : null;
                        if (slotLabel == null)
                        {
                            Debug.LogWarning("Slot " + transform.gameObject.name + " contains no label");
                        }

                        // A temporary CreatureInstance built from the enemy data lets the same
                        // icon builder draw foes.
                        CreatureInstance teamMember = new CreatureInstance();
                        teamMember.zomonId = coliseumLevel.enemyTeam[slotIndex].zomonId;
                        teamMember.level = coliseumLevel.enemyTeam[slotIndex].level;
                        teamMember.evolution = coliseumLevel.enemyTeam[slotIndex].evolution;

                        Creature creature;
                        if (Creature.byId.TryGetValue(teamMember.zomonId, out creature))
                        {
                            CreatureIconBuilder.Update(transform.gameObject, teamMember);
                            if (slotLabel != null)
                            {
                                slotLabel.text = "Lv." + teamMember.level;
                            }
                        }
                        else
                        {
                            CreatureIconBuilder.Update(transform.gameObject);
                            if (slotLabel != null)
                            {
                                slotLabel.text = string.Empty;
                            }

                            transform.gameObject.SetActive(true);
                        }
                    }
                    else
                    {
                        transform.gameObject.SetActive(false);
                    }
                }

                level.SetActive(true);
            }

            // The content is scrolled so the current level's row is at the top, sized to fit every
            // row. For example, currentLevel 4 gives a y of 1050, and 10 levels give a height of
            // 3500.
            RectTransform contents = levelsContents.gameObject.GetComponent<RectTransform>();
            contents.anchoredPosition = new Vector2(contents.anchoredPosition.x, levelHeight * (Coliseum.Instance.currentLevel - 1));
            contents.sizeDelta = new Vector2(levelsContents.gameObject.GetComponent<RectTransform>().sizeDelta.x, 350.00F * Coliseum.Instance.levels.Length);
        }
    }

    /// <summary>
    /// Labels are drawn first, then teams, then levels, all reading the same loading flag.
    /// </summary>
    void UpdateAll()
    {
        UpdateColiseumLabels();
        UpdatePlayerTeams();
        UpdateLevels();
    }

    /// <summary>
    /// Runs only from the confirm dialog. It sends GetColiseum with true and redraws in the waiting
    /// state until GetColiseumReceived.
    /// </summary>
    void RestartColiseum()
    {
        new GetColiseum(true).Send();
        loading = true;
        UpdateAll();
    }

    /// <summary>
    /// Reply handler for GetColiseum. It clears loading and redraws everything from the new data.
    /// </summary>
    public void GetColiseumReceived()
    {
        loading = false;
        UpdateAll();
    }

    /// <summary>
    /// Needs currentChest to have been set by OpenChestButtonPressed. It restores that row's chest
    /// button, clears the reference and shows the prizes.
    /// </summary>
    public void GetColiseumChestReceived(List<Prize> prizes)
    {
        currentChest.Find("Chest/Wait").gameObject.SetActive(false);
        currentChest.Find("Chest/Button").gameObject.SetActive(true);
        currentChest = null;

        Zomon.Popup.ShowColiseumChestRewardsDialog(prizes);
    }

    /// <summary>
    /// After a chest is opened, the coliseum is fetched again with false and the screen waits for
    /// the reply.
    /// </summary>
    public void OpenColiseumChestReceived()
    {
        new GetColiseum(false).Send();
        loading = true;
        UpdateAll();
    }

    public void RulesButtonPressed()
    {
        Zomon.HelpContentsScreen.topicSelected = "Coliseum";
        Zomon.Instance.ShowScreen(Zomon.Screen.HELP_CONTENTS);
    }

    /// <summary>
    /// While free restarts remain, it only confirms. Otherwise it checks HardCoins against the
    /// price and reports any shortfall, for example a price of 50 with 20 coins asks for 30 more.
    /// </summary>
    public void RestartButtonPressed()
    {
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        string title = "Restart Coliseum";
        if (Coliseum.Instance.freeRestartsUsed < Player.VIPLevel.dailyColiseumRestarts)
        {
            string message = string.Format("Choose a team and restart from Level 1 at full health?");
            Zomon.Popup.ShowConfirmDialog(title, message, RestartColiseum);
        }
        else
        {
            if (Player.HardCoins >= Coliseum.Instance.restartPrice)
            {
                int restartPrice = Coliseum.Instance.restartPrice;
                string message = string.Format("Choose a team and restart from Level 1 at full health.\n\nRestart for {0:n0} {1}?", restartPrice, Goodie.HumanCoin(restartPrice, Goodie.GoodieCurrency.HARD_COINS));
                Zomon.Popup.ShowConfirmDialog(title, message, RestartColiseum);
            }
            else
            {
                Zomon.Popup.NotEnoughHardCoins(Coliseum.Instance.restartPrice - Player.HardCoins);
            }
        }
    }

    /// <summary>
    /// The level argument is only logged. The row is stored so the reply handler can restore its
    /// chest button after the wait indicator.
    /// </summary>
    private void OpenChestButtonPressed(int level, Transform transform)
    {
        Debug.Log("Opening chest from level " + level);

        this.currentChest = transform;

        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        transform.Find("Chest/Button").gameObject.SetActive(false);
        transform.Find("Chest/Wait").gameObject.SetActive(true);

        new GetColiseumChest().Send();
    }

    /// <summary>
    /// teamIndex stays null when the coliseum holds a locked team. Otherwise the scroller's current
    /// page selects the team, and a team with no dice is refused before anything is sent.
    /// </summary>
    private void FightLevelButtonPressed(int level, Transform transform)
    {
        Debug.Log("Entering fight into level " + level);
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        int? teamIndex = null;
        if (Coliseum.Instance.playerTeam == null)
        {
            teamIndex = teamScroller.GetCurrentPage();

            if (Player.Teams[teamIndex.GetValueOrDefault()].DiceCount == 0)
            {
                Zomon.Popup.ShowMessageDialog("No dice!", "Please assign some die to your team before a fight!");
                return;
            }
        }

        transform.Find("Foe Team/Button").gameObject.SetActive(false);
        transform.Find("Foe Team/Wait").gameObject.SetActive(true);

        new BattleColiseum(teamIndex).Send();
        Zomon.BattleScene.LoadBackground("Coliseum");
    }

    /// <summary>
    /// Team members can be changed only while the level state is READY.
    /// </summary>
    public void TeamSlotPressed(int teamIndex, int slotIndex)
    {
        if (Coliseum.Instance.levelState != Coliseum.LevelState.READY)
        {
            Debug.LogError("Attempt to change your Coliseum Team in non-ready status");
            return;
        }

        Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
        Zomon.Instance.SelectTeamMember(teamIndex, slotIndex);
    }

    public void TeamDicePressed(int teamIndex, int diceIndex)
    {
        if (Coliseum.Instance.levelState != Coliseum.LevelState.READY)
        {
            Debug.LogError("Attempt to change your Coliseum Team in non-ready status");
            return;
        }

        // Tapping a locked dice slot offers to buy one, using the code "dice_slot_" plus (slots -
        // 1). For example, with 3 slots it looks up "dice_slot_2"; if no goodie matches, nothing
        // happens.
        if (diceIndex >= Player.TeamDiceSlots)
        {
            Goodie goodie;
            if (Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("dice_slot_" + (Player.TeamDiceSlots - 1), out goodie))
            {
                Zomon.Popup.ShowBuyDiceSlotDialog(goodie);
            }
        }
        else
        {
            Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
            Zomon.Instance.SelectTeamDice(teamIndex, diceIndex);
        }
    }

    /// <summary>
    /// Runs every frame, which keeps the countdown and coin labels live.
    /// </summary>
    private void Update()
    {
        UpdateFreeRestartsLabel();
    }
}
