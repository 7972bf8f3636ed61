using UnityEngine;

namespace Example
{
	public static partial class Scenes
	{
		// The battle: its seven dice, the slots of the figures and the battle camera on the battle's
		// ground (x right, y toward the player, z up), and the league rank backgrounds.
		static partial void BuildBattle(Zomon zomon)
		{
			BattleScene battle = zomon.battleScene;

			// The dice lie on a tray above the ground, turned over so that a die's up (its tray's -z) is
			// the ground's up; the recorded rolls play inside it.
			GameObject tray = new GameObject("Dice");
			tray.transform.SetParent(battle.transform, false);
			tray.transform.localPosition = new Vector3(0f, 0f, 2f);
			tray.transform.localEulerAngles = new Vector3(180f, 0f, 0f);
			tray.transform.localScale = new Vector3(10f, 10f, 10f);
			for (int i = 0; i < 7; i++) {
				GameObject die = new GameObject("Die " + (i + 1));
				die.transform.SetParent(tray.transform, false);
				die.AddComponent<MeshFilter>();
				die.AddComponent<MeshRenderer>();
				die.AddComponent<Rigidbody>();
				new GameObject("Shadow").transform.SetParent(die.transform, false);
				new GameObject("FX").transform.SetParent(die.transform, false);
				die.transform.Find("Shadow").gameObject.AddComponent<MeshRenderer>();
				DiceBehaviour behaviour = die.AddComponent<DiceBehaviour>();
				behaviour.referenceObject = tray;
				battle.dice.Add(behaviour);
				die.SetActive(false);
			}

			// The player's side at the bottom of the screen (leader and helper behind the three
			// members), the enemy's at the top; the camera looks straight down on them.
			battle.minionSlotLeft.localPosition = new Vector3(-2f, 1.5f, 0f);
			battle.minionSlotRight.localPosition = new Vector3(2f, 1.5f, 0f);
			battle.bossSlotLeft.localPosition = new Vector3(-1f, 3.5f, 0f);
			battle.bossSlotRight.localPosition = new Vector3(1f, 3.5f, 0f);
			battle.enemySlotLeft.localPosition = new Vector3(-2f, -1.5f, 0f);
			battle.enemySlotRight.localPosition = new Vector3(2f, -1.5f, 0f);
			battle.enemySlotBack.localPosition = new Vector3(0f, -3.5f, 0f);
			battle.battleCamera.transform.localPosition = new Vector3(0f, 0f, 12f);
			battle.battleCamera.transform.localEulerAngles = new Vector3(180f, 0f, 0f);
			battle.battleCamera.fieldOfView = 60f;

			// The labels inside the parts they name.
			battle.buttonLabel.transform.SetParent(battle.button, false);
			battle.youGoFirstLabel.transform.SetParent(battle.youGoFirst, false);

			// League ranks 0 (legend) to 20, one background each.
			for (int rank = 0; rank <= 20; rank++) {
				Sprite background = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
				background.name = "Rank " + rank;
				battle.rankBackgrounds.Add(background);
			}
		}
	}
}
