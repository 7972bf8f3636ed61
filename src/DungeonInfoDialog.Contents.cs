/*
 * Fills a dungeon info dialog in one of two modes: before entering, it shows the description,
 * revealed creatures, bosses, prizes, boards, energy and the Start and Assault buttons; after a
 * run (rewardsMode), it shows captured creatures, dropped prizes and counters that count up. Show
 * builds the whole layout, caches the result labels and resets animationMode and elapsed. Update
 * then runs every frame: it resizes the dialog and, in rewards mode, steps the counters through
 * AnimationMode using those cached labels, so Show must have run first. Event dungeons switch in a
 * separate title, event buttons and event results. CustomButtonPressed routes the event buttons to
 * other screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup : PopupController {

	public partial class DungeonInfoDialog : Dialog {

		/// <summary>
		/// Phases of the rewards counter animation. Update walks them in declared order, START, XP,
		/// COINS, PAL_COINS, EVENT_COINS, EVENT_POINTS, then NONE, spending up to 0.5 s of elapsed
		/// time in each.
		/// </summary>
		enum AnimationMode {
			NONE,
			START,
			XP,
			COINS,
			PAL_COINS,
			EVENT_COINS,
			EVENT_POINTS,
		}

		public override void Show(Transform dialog)
		{
			// eventMode is also read by Update to pick the bottom margin, and by the star section
			// to hide the stars.
			eventMode = (Dungeon.Current.section == Dungeon.Section.EVENT);

			var info = Dungeon.Info;

			background = eventMode ? 2 : 1;

			// Title
			if (eventMode)
			{
				// With no event, only an error is logged, and the event title texts keep whatever
				// they last held.
				if (Dungeon.Event == null)
				{
					Debug.LogError("No event received and we're trying to enter an event dungeon!");
				}
				else {
					// expiresIn is a future DateTime, so this uses the countdown form; for
					// example, 26 h 30 m from now reads "Expires in 1d 2h".
					dialog.Find("Layout/Event Title/Remaining").GetComponent<Text>().text = "Expires in " + Dungeon.Event.expiresIn.ToRelativeDateString();
					dialog.Find("Layout/Event Title/Name").GetComponent<Text>().text = Dungeon.Event.name + " " + info.name;
				}
				dialog.Find("Layout/Event Title").gameObject.SetActive(true);
				dialog.Find("Layout/Title").gameObject.SetActive(false);
				dialog.Find("Layout/Event Buttons").gameObject.SetActive(!rewardsMode);
			}
			else
			{
				dialog.Find("Layout/Title").gameObject.SetActive(true);
				dialog.Find("Layout/Event Title").gameObject.SetActive(false);
				dialog.Find("Layout/Event Buttons").gameObject.SetActive(false);
				dialog.Find("Layout/Title/Name").GetComponent<Text>().text = info.name;
				// The type badges copy the sprite from a sibling under Layout/Title named by the
				// first letter of the type's enum name; a NONE second type hides the second badge.
				if (info.secondType == DungeonInfo.Type.NONE)
				{
					dialog.Find("Layout/Title/2").gameObject.SetActive(false);
				}
				else
				{
					dialog.Find("Layout/Title/2").gameObject.SetActive(true);
					dialog.Find("Layout/Title/2").GetComponent<Image>().sprite =
						dialog.Find("Layout/Title/" + info.secondType.ToString().Substring(0, 1)).GetComponent<Image>().sprite;
				}
				dialog.Find("Layout/Title/1").GetComponent<Image>().sprite =
					dialog.Find("Layout/Title/" + info.firstType.ToString().Substring(0, 1)).GetComponent<Image>().sprite;
			}

			// Rewards mode caches the labels that Update animates, zeroes them and starts the
			// animation at START with elapsed 0. The bonus labels stay hidden until their phase
			// finishes.
			if (rewardsMode)
			{
				dialog.Find("Layout/Description").gameObject.SetActive(false);
				dialog.Find("Layout/Results").gameObject.SetActive(true);
				coinsLabel = dialog.Find("Layout/Results/Coins").GetComponent<Text>();
				coinsBonus = dialog.Find("Layout/Results/CoinsBonus").GetComponent<Text>();
				coinsBonus.gameObject.SetActive(false);
				xpLabel = dialog.Find("Layout/Results/XP").GetComponent<Text>();
				xpBonus = dialog.Find("Layout/Results/XPBonus").GetComponent<Text>();
				xpBonus.gameObject.SetActive(false);
				palCoinsLabel = dialog.Find("Layout/Results/PalCoins").GetComponent<Text>();
				palCoinsBonus = dialog.Find("Layout/Results/PalCoinsBonus").GetComponent<Text>();
				palCoinsBonus.gameObject.SetActive(false);
				eventCoinsLabel = dialog.Find("Layout/Event Results/Coins").GetComponent<Text>();
				eventPointsLabel = dialog.Find("Layout/Event Results/Points").GetComponent<Text>();
				coinsLabel.text = "0";
				palCoinsLabel.text = "0";
				xpLabel.text = "0";
				eventCoinsLabel.text = "0";
				eventPointsLabel.text = "0";
				elapsed = 0.0f;
				animationMode = AnimationMode.START;
				// The event results block appears only if the run collected any event points or
				// event coins.
				if (Dungeon.Info.collectedEventPoints > 0 || Dungeon.Info.collectedEventCoins > 0)
				{
					dialog.Find("Layout/Event Results").gameObject.SetActive(true);
				}
				else
				{
					dialog.Find("Layout/Event Results").gameObject.SetActive(false);
				}
			}
			else
			{
				dialog.Find("Layout/Description").GetComponent<Text>().text = info.description;
				dialog.Find("Layout/Description").gameObject.SetActive(true);
				dialog.Find("Layout/Results").gameObject.SetActive(false);
				dialog.Find("Layout/Event Results").gameObject.SetActive(false);
				animationMode = AnimationMode.NONE;
			}

			// Boss, semiboss & Zomons
			int zomonCount = 0;
			// Only slot 0 can show a creature here: all four slots are hidden, and slot 0 is
			// turned back on only when the boss was captured. The boss shown is Boss(0) unless
			// there are several bosses, in which case it is the last one whose id equals
			// lastCapturedZomonId; for example, boss ids 10, 11 and 12 with a last capture of 11
			// pick Boss(1). That id is read here before the prize loop below overwrites it.
			if (rewardsMode)
			{
				dialog.Find("Layout/Zomons/Boss").gameObject.SetActive(false);
				int bossCount = 0;
				for (int i = 0; i < 4; i++)
				{
					GameObject iconObject = dialog.Find("Layout/Zomons/" + i).gameObject;
					iconObject.SetActive(false);
					dialog.Find("Layout/Zomons/Boss 2").gameObject.SetActive(false);
					dialog.Find("Layout/Zomons/Boss 3").gameObject.SetActive(false);
					Creature zomon = info.Boss(0);
					if (info.BossCount() > 1)
					{
						for (int bossIndex = 0; bossIndex < info.BossCount(); bossIndex++)
						{
							if (Dungeon.Info.lastCapturedZomonId == info.Boss(bossIndex).id)
							{
								zomon = info.Boss(bossIndex);
							}
						}
					}
					if (i == 0 && Dungeon.Info.bossWasCaptured)
					{
						iconObject.SetActive(true);
						CreatureIconBuilder.Update(iconObject, zomon);
						iconObject.transform.Find("Count").gameObject.SetActive(false);
						iconObject.transform.Find("Unknown").gameObject.SetActive(false);
						iconObject.GetComponent<FadeCanvasGroup>().Enable();
						// Counting the boss makes prize creatures start at slot 1 instead of
						// covering it.
						zomonCount++;
						bossCount++;
					}
				}
				if (Dungeon.Info.semiBossWasCaptured)
				{
					var semiBossIconObject = dialog.Find("Layout/Zomons/SemiBoss").gameObject;
					CreatureIconBuilder.Update(semiBossIconObject, info.SemiBoss);
					semiBossIconObject.transform.Find("Count").gameObject.SetActive(false);
					semiBossIconObject.transform.Find("Unknown").gameObject.SetActive(false);
					semiBossIconObject.GetComponent<FadeCanvasGroup>().Enable();
					semiBossIconObject.SetActive(true);
				}
				else
				{
					dialog.Find("Layout/Zomons/SemiBoss").gameObject.SetActive(false);
				}
			}

			else // gathering phase

			{
				// The semi-boss is taken out of the list so it appears only in its own SemiBoss
				// slot.
				var creatures = new List<Creature>(info.RevealedCreatures.Where(c => c.id != info.semiBossZomonId));
				for (int i = 0; i < 4; i++)
				{
					GameObject iconObject = dialog.Find("Layout/Zomons/" + i).gameObject;
					iconObject.transform.Find("Count").gameObject.SetActive(false);
					// Slots follow the dungeon's creature ids. Past the id count a slot is hidden;
					// past the revealed count it shows an empty frame marked Unknown. With 3 ids
					// and 1 revealed, slot 0 shows the creature, slots 1 and 2 show Unknown and
					// slot 3 is hidden.
					if (i >= info.zomonIds.Length)
					{
						iconObject.SetActive(false);
					}
					else if (i >= creatures.Count)
					{
						iconObject.SetActive(true);
						CreatureIconBuilder.UpdateAsEmpty(iconObject);
						iconObject.transform.Find("Unknown").gameObject.SetActive(true);
					}
					else
					{
						iconObject.SetActive(true);
						CreatureIconBuilder.Update(iconObject, creatures[i]);
						if (!rewardsMode)
						{
							iconObject.transform.Find("Count").gameObject.SetActive(false);
						}
						iconObject.transform.Find("Unknown").gameObject.SetActive(false);
					}

					if (i < 2)
					{
						iconObject.GetComponent<FadeCanvasGroup>().Disable();
					}
				}
				// Semi-Boss

				if (info.semiBossZomonId > 0)
				{
					// The semi-boss slot starts as an empty semi-boss frame marked Unknown, and is
					// filled only if the semi-boss is among the revealed creatures.
					var iconObject = dialog.Find("Layout/Zomons/SemiBoss").gameObject;
					iconObject.GetComponent<FadeCanvasGroup>().Disable();
					iconObject.SetActive(true);
					CreatureIconBuilder.UpdateAsEmpty(iconObject);

					var frame = iconObject.transform.Find("Frame").GetComponent<Image>();
					frame.sprite = CreatureIconBuilder.Instance.spriteFrameEmptySemiBoss;
					iconObject.transform.Find("Unknown").gameObject.SetActive(true);
					foreach (var creature in info.RevealedCreatures)
					{
						if (creature.id == info.semiBossZomonId) {
							iconObject.transform.Find("Unknown").gameObject.SetActive(false);
							CreatureIconBuilder.Update(iconObject, creature);
							break;
						}
					}
				}
				else
				{
					dialog.Find("Layout/Zomons/SemiBoss").gameObject.SetActive(false);
				}

				// Boss
				dialog.Find("Layout/Zomons/Boss").gameObject.SetActive(true);
				dialog.Find("Layout/Zomons/0").GetComponent<FadeCanvasGroup>().Disable();
				CreatureIconBuilder.Update(dialog.Find("Layout/Zomons/Boss").gameObject, info.Boss(0));
				dialog.Find("Layout/Zomons/Boss 2").gameObject.SetActive(info.BossCount() > 1);
				dialog.Find("Layout/Zomons/Boss 3").gameObject.SetActive(info.BossCount() > 2);

				if (info.BossCount() > 1)
				{
					CreatureIconBuilder.Update(dialog.Find("Layout/Zomons/Boss 2").gameObject, info.Boss(1));
				}
				if (info.BossCount() > 2)
				{
					CreatureIconBuilder.Update(dialog.Find("Layout/Zomons/Boss 3").gameObject, info.Boss(2));
				}

				dialog.Find("Layout/Zomons").gameObject.SetActive(true);
				dialog.Find("Layout/ZomonsLabel").gameObject.SetActive(true);
				// In the gathering phase this sets zomonCount to 1, so creature prizes are placed
				// from slot 1 on and the Zomons row stays visible below.
				zomonCount++;
			}

			// Prizes
			int prizeCount = 0;
			// The child named "0" is kept as the prize template, and every other child, left from
			// an earlier Show, is destroyed. Unity defers Destroy to the end of the frame, so
			// childCount and GetChild stay stable during the loop.
			prizeContainer = dialog.Find("Layout/Prizes");
			GameObject prizeTemplate = null;
			for (int i = 0; i < prizeContainer.childCount; i++)
			{
				var t = prizeContainer.GetChild(i);
				if (t.name != "0")
				{
					UnityEngine.MonoBehaviour.Destroy(t.gameObject);
				}
				else
				{
					prizeTemplate = t.gameObject;
				}
			}
			prizeTemplate.gameObject.SetActive(false);
			foreach (Prize prize in info.Prizes)
			{
				// Coin prize types add no icon to the prize row.
				if (prize.type == Prize.Type.SOFT_COINS) {}
				else if (prize.type == Prize.Type.HARD_COINS) { }
				else if (prize.type == Prize.Type.PAL_COINS) { }
				else if (prize.type == Prize.Type.ZOMON){
					// A creature prize takes the next Zomons slot and records its id in
					// lastCapturedZomonId, which the rewards-mode boss lookup reads on a later
					// Show.
					GameObject zomonObject = dialog.Find("Layout/Zomons/" + zomonCount).gameObject;
					zomonObject.SetActive(true);

					CreatureIconBuilder.Update(zomonObject, prize.creature);

					zomonObject.transform.Find("Count").gameObject.SetActive(false);
					zomonObject.transform.Find("Unknown").gameObject.SetActive(false);
					zomonObject.GetComponent<FadeCanvasGroup>().Enable();
					Dungeon.Info.lastCapturedZomonId = prize.creature.id;
					zomonCount++;
				}
				else
				{
					// Other prizes are cloned from the template. In rewards mode a count badge
					// appears for positive counts, and the fade-in delay grows by 0.5 s per prize,
					// so the third item waits 1.0 s.
					GameObject prizeItem = MonoBehaviour.Instantiate(prizeTemplate);
					prizeItem.name = prize.ToString();
					var n = prize.count;
					PrizeIconBuilder.Update(prizeItem, prize, false);
					prizeItem.SetActive(true);
					prizeItem.transform.SetParent(prizeContainer, false);

					if (!rewardsMode) {
						prizeItem.transform.Find("Count").gameObject.SetActive(false);
						prizeItem.GetComponent<FadeCanvasGroup>().Disable();
					}
					else {
						if (n > 0)
						{
							prizeItem.transform.Find("Count").gameObject.SetActive(true);
							prizeItem.transform.Find("Count/Count").GetComponent<Text>().text = string.Format("{0}", n);
						}
						else {
							prizeItem.transform.Find("Count").gameObject.SetActive(false);
						}
						prizeItem.GetComponent<FadeCanvasGroup>().delay = prizeCount * 0.5f;
					}
					++prizeCount;
				}
			}
			// A captured semi-boss keeps the Zomons row visible even when no slot creature was
			// counted.
			bool semiBossShown = rewardsMode && Dungeon.Info.semiBossWasCaptured;
			dialog.Find("Layout/Zomons").gameObject.SetActive(zomonCount > 0 || semiBossShown);
			dialog.Find("Layout/ZomonsLabel").gameObject.SetActive(zomonCount > 0 || semiBossShown);
			dialog.Find("Layout/Loot Label").gameObject.SetActive(prizeCount > 0);
			dialog.Find("Layout/Prize Separator").gameObject.SetActive(prizeCount > 0 || zomonCount > 0 || semiBossShown);
			dialog.Find("Layout/Prize Line").gameObject.SetActive(!rewardsMode);
			dialog.Find("Layout/Bottom").gameObject.SetActive(!rewardsMode);

			// Boards & Energy
			dialog.Find("Layout/Bottom/Boards/Label").GetComponent<Text>().text = info.boards.ToString();
			dialog.Find("Layout/Bottom/Energy/Label").GetComponent<Text>().text = info.energy.ToString();

			// Buttons
			var completionLevel = rewardsMode ? info.previousCompletionLevel : info.completionLevel;
			dialog.Find("Layout/Buttons/Back").gameObject.SetActive(!rewardsMode);
			dialog.Find("Layout/Buttons/Assault").gameObject.SetActive(completionLevel != null && completionLevel >= 3);
			dialog.Find("Layout/Buttons/Assault/Label").GetComponent<Text>().text = rewardsMode ? "Again" : "Assault";
			dialog.Find("Layout/Buttons/Start/Label").GetComponent<Text>().text = rewardsMode ? "Close" : "Start";

			// Stars
			if (Dungeon.Current.section == Dungeon.Section.ANCIENT_RUINS || eventMode)
			{
				dialog.Find("Stars").gameObject.SetActive(false);
			}
			else if (info.completionLevel != null)
			{
				// Nine levels map onto three stars with B, S and G children, and each child is lit
				// over a window of three levels. At level 5, for example, 3/B, 1/S and 2/S are on
				// and all others are off.
				dialog.Find("Stars").gameObject.SetActive(true);
				dialog.Find("Stars/1/B").gameObject.SetActive(completionLevel >= 1 && completionLevel <= 3);
				dialog.Find("Stars/2/B").gameObject.SetActive(completionLevel >= 2 && completionLevel <= 4);
				dialog.Find("Stars/3/B").gameObject.SetActive(completionLevel >= 3 && completionLevel <= 5);
				dialog.Find("Stars/1/S").gameObject.SetActive(completionLevel >= 4 && completionLevel <= 6);
				dialog.Find("Stars/2/S").gameObject.SetActive(completionLevel >= 5 && completionLevel <= 7);
				dialog.Find("Stars/3/S").gameObject.SetActive(completionLevel >= 6 && completionLevel <= 8);
				dialog.Find("Stars/1/G").gameObject.SetActive(completionLevel >= 7 && completionLevel <= 9);
				dialog.Find("Stars/2/G").gameObject.SetActive(completionLevel >= 8 && completionLevel <= 9);
				dialog.Find("Stars/3/G").gameObject.SetActive(completionLevel >= 9 && completionLevel <= 9);

				dialog.Find("Stars/1/FX").gameObject.SetActive(false);
				dialog.Find("Stars/2/FX").gameObject.SetActive(false);
				dialog.Find("Stars/3/FX").gameObject.SetActive(false);
			}
			else
			{
				dialog.Find("Stars").gameObject.SetActive(false);
			}

			// Star FX play only for stars 1 to 3 that this run newly reached, with delays of 0.5,
			// 0.9 and 1.3 s. Going from level 1 to level 3 lights stars 2 and 3 at 0.5 and 0.9 s.
			// A null level returns from Show early.
			if (rewardsMode) {
				Debug.Log("Animating stars: completion level " + info.previousCompletionLevel + " => " + info.completionLevel);
				if (info.completionLevel == null || info.previousCompletionLevel == null) {
					Debug.LogError("Completion level is null in rewards mode");
					return;
				}
				float delay = 0.5f;
				for (int i = 1; i <= 3; i++) {
					if (info.completionLevel >= i && info.previousCompletionLevel < i) {
						dialog.Find("Stars/" + i + "/FX").gameObject.SetActive(true);
						dialog.Find("Stars/" + i + "/FX").GetComponent<ShowObjectAfterDelay>().delay = delay;
						dialog.Find("Stars/" + i + "/FX").GetComponent<ShowObjectAfterDelay>().playFX = "Capture_completed";
						dialog.Find("Stars/" + i + "/FX").GetComponent<ShowObjectAfterDelay>().extraSoundDelay = 0.5f;
						delay += 0.4f;
					}
				}
			}
		}

		public override void Update(Transform dialog) {
			int butonMargin = 200;
			if (eventMode) butonMargin = 160;
			// The dialog height follows the laid-out content, plus 200 for the button area, or 160
			// in events.
			this.height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + butonMargin;

			if (rewardsMode) {
				// Each phase maps elapsed over 0.5 s to v in the range 0 to 1. XP grows linearly,
				// and the other counters grow by v squared; 1000 coins at 0.25 s show 250. A zero
				// amount ends its phase on the first frame. Positive bonuses are revealed as their
				// phase ends.
				switch (animationMode) {
					case AnimationMode.START:
						if (elapsed >= 0.5f) {
							animationMode = AnimationMode.XP;
							elapsed = 0.0f;
						}
						break;
					case AnimationMode.XP:
						float v2 = Mathf.Clamp01(elapsed / 0.5f);
						xpLabel.text = string.Format("{0:n0}", Dungeon.Info.xp * v2);
						if (Dungeon.Info.xp == 0 || v2 >= 1.0f) {
							if (Dungeon.Info.bonusXP > 0) {
								xpBonus.text = string.Format("+{0:n0}", Dungeon.Info.bonusXP);
								xpBonus.gameObject.SetActive(true);
							}
							animationMode = AnimationMode.COINS;
							elapsed = 0.0f;
						}
						break;
					case AnimationMode.COINS:
						float v = Mathf.Clamp01(elapsed / 0.5f);
						coinsLabel.text = string.Format("{0:n0}", Dungeon.Info.collectedCoins * Mathf.Pow(v, 2f));
						if (Dungeon.Info.collectedCoins == 0 || v >= 1.0f) {
							if (Dungeon.Info.bonusSoftCoins > 0) {
								coinsBonus.text = string.Format("+{0:n0}", Dungeon.Info.bonusSoftCoins);
								coinsBonus.gameObject.SetActive(true);
							}
							animationMode = AnimationMode.PAL_COINS;
							elapsed = 0.0f;
						}
						break;
					case AnimationMode.PAL_COINS:
						v = Mathf.Clamp01(elapsed / 0.5f);
						palCoinsLabel.text = string.Format("{0:n0}", Dungeon.Info.collectedPalCoins * Mathf.Pow(v, 2f));
						if (Dungeon.Info.collectedPalCoins == 0 || v >= 1.0f) {
							if (Dungeon.Info.bonusPalCoins > 0) {
								palCoinsBonus.text = string.Format("+{0:n0}", Dungeon.Info.bonusPalCoins);
								palCoinsBonus.gameObject.SetActive(true);
							}
							animationMode = AnimationMode.EVENT_COINS;
							elapsed = 0.0f;
						}
						break;
					case AnimationMode.EVENT_COINS:
						v = Mathf.Clamp01(elapsed / 0.5f);
						eventCoinsLabel.text = string.Format("{0:n0}", Dungeon.Info.collectedEventCoins * Mathf.Pow(v, 2f));
						if (Dungeon.Info.collectedEventCoins == 0 || v >= 1.0f) {
							animationMode = AnimationMode.EVENT_POINTS;
							elapsed = 0.0f;
						}
						break;
					case AnimationMode.EVENT_POINTS:
						v = Mathf.Clamp01(elapsed / 0.5f);
						eventPointsLabel.text = string.Format("{0:n0}", Dungeon.Info.collectedEventPoints * Mathf.Pow(v, 2f));
						if (Dungeon.Info.collectedEventPoints == 0 || v >= 1.0f) {
							animationMode = AnimationMode.NONE;
							elapsed = 0.0f;
						}
						break;
				}
				// elapsed advances after the switch, so a phase change resets it to 0 and the next
				// phase then starts one frame's delta in.
				elapsed += Time.deltaTime;
			}
		}

		/// <summary>
		/// Returns false for every name; unknown names do nothing.
		/// </summary>
		public override bool CustomButtonPressed(string name)
		{
			if (name == "Ranks")
			{
				Zomon.Instance.ShowScreen(Zomon.Screen.EVENT_LEADERBOARDS);
			}
			else if (name == "Rules")
			{
				// The topic is stored before the help screen is shown, so the screen can pick it
				// up.
				Zomon.HelpContentsScreen.topicSelected = "Special Events";
				Zomon.Instance.ShowScreen(Zomon.Screen.HELP_CONTENTS);
			}
			else if (name == "Rewards")
			{
				Zomon.Instance.ShowScreen(Zomon.Screen.EVENT_REWARDS);
			}
			return false;
		}
	}
}
