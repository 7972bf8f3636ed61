using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// Account, settings, help and debug tools.
		static partial void BuildAccount(Zomon zomon)
		{
			// GOD mode panel: the coin kinds and the stuff kinds, each a toggle group with its first toggle on.
			GodModeToggles(zomon.GODModeCoinsToggleGroup, "Soft", "Hard", "PVP", "Coliseum", "Pal");
			GodModeToggles(zomon.GODModeStuffToggleGroup, "Zomons", "Leader Zomon", "Dice", "Runes0", "Runes1", "Runes2", "Runes3");
		}

		static void GodModeToggles(ToggleGroup group, params string[] names)
		{
			foreach (string name in names) {
				Toggle toggle = group.transform.Find(name).gameObject.AddComponent<Toggle>();
				toggle.group = group;
				toggle.isOn = name == names[0];
			}
		}
	}
}
