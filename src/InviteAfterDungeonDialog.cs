/*
 * Shows the ally's name and level in an invitation dialog; the right button passes that ally to
 * Zomon.Instance.DungeonInvite.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
    /// <summary>
    /// Offers to invite as ally the friend who helped in the dungeon just finished.
    /// </summary>
    public class InviteAfterDungeonDialog : Dialog {
        private User ally;

        public InviteAfterDungeonDialog(User ally) {
            this.ally = ally;

            objectName = "InviteAfterDungeon";
            height = 900.0f;
        }

        public override void Show(Transform dialog) {
            // The same name fills both {0} placeholders of the question.
            dialog.Find("Layout/Description").GetComponent<Text>().text = string.Format("{0} helped you in this dungeon. Do you want to invite {0} as an ally?", ally.userName);
            dialog.Find("Layout/Name").GetComponent<Text>().text = ally.userName;
            // Shows the level as, for example, "Lv.12".
            dialog.Find("Layout/Level").GetComponent<Text>().text = "Lv." + ally.userLevel;
        }

        public override bool RightButtonPressed() {
            Zomon.Instance.DungeonInvite(ally);
            return true;
        }
    }
}
