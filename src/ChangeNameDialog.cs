
/*
 * Lays out one screen of a name-change dialog, chosen by step, by showing or hiding the dialog's
 * child objects and setting their text. Each case of Show sets all seven children (TopLabel,
 * InputField, MiddleLabel, Hint, Buttons/2, ButtonJewels, LoadingImage), so no screen depends on
 * what the previous one left visible. Callers set step, and newUserName for the AVAILABLE screen,
 * before calling Show, which reads them but never changes them.
 */
using UnityEngine.UI;
using UnityEngine;

public partial class Popup : PopupController {
	public partial class ChangeNameDialog : Popup.Dialog {
		/// <summary>
		/// Selects the screen Show builds; a value matching no case leaves the dialog as it was.
		/// </summary>
		public Popup.ChangeNameDialog.Step step;

		/// <summary>
		/// Holds the transform passed to the most recent Show call.
		/// </summary>
		Transform changeNameDialog;

		/// <summary>
		/// Shown in MiddleLabel only on the AVAILABLE screen; Show reads it but never assigns it.
		/// </summary>
		string newUserName;

		public ChangeNameDialog() {
			objectName = "ChangeName";
			width = 920;
			height = 860;
		}

		/// <summary>
		/// Children are looked up by path on every call; if a path is missing, Find returns null
		/// and the next member access throws NullReferenceException.
		/// </summary>
		public override void Show(Transform dialog) {
			changeNameDialog = dialog;
			switch (step) {
			case Step.INPUT:
					dialog.Find("TopLabel").gameObject.SetActive(true);
					dialog.Find("TopLabel").GetComponent<Text>().text = "Enter new name:";
				dialog.Find("InputField").gameObject.SetActive(true);
				// Prefills the field with the current Player.Name, so the user edits the existing
				// name rather than typing from scratch.
				dialog.Find("InputField").GetComponent<InputField>().text = Player.Name;
				dialog.Find("MiddleLabel").gameObject.SetActive(false);
				dialog.Find("Hint").gameObject.SetActive(true);
				dialog.Find("Hint").GetComponent<Text>().text = "Only common letters and numbers allowed. If the choosen name is in use, you'll need another one.";
				dialog.Find("Buttons/2").gameObject.SetActive(true);
				dialog.Find("Buttons/2/Text").GetComponent<Text>().text = "Check";
				dialog.Find("Buttons/ButtonJewels").gameObject.SetActive(false);
				dialog.Find("LoadingImage").gameObject.SetActive(false);
				break;
			// Both waiting steps share one layout showing only TopLabel and LoadingImage; the
			// label text is the only difference, picked by the conditional below.
			case Step.CHECKING:
			case Step.CHANGING:
				dialog.Find("TopLabel").gameObject.SetActive(true);
				dialog.Find("TopLabel").GetComponent<Text>().text = step == Step.CHECKING ? "Checking..." : "Changing name...";
				dialog.Find("InputField").gameObject.SetActive(false);
				dialog.Find("MiddleLabel").gameObject.SetActive(false);
				dialog.Find("Hint").gameObject.SetActive(false);
				dialog.Find("Buttons/2").gameObject.SetActive(false);
				dialog.Find("Buttons/ButtonJewels").gameObject.SetActive(false);
				dialog.Find("LoadingImage").gameObject.SetActive(true);
				break;
			case Step.AVAILABLE:
				dialog.Find("TopLabel").gameObject.SetActive(true);
					dialog.Find("TopLabel").GetComponent<Text>().text = "New name:";
				dialog.Find("InputField").gameObject.SetActive(false);
				dialog.Find("MiddleLabel").gameObject.SetActive(true);
				dialog.Find("MiddleLabel").GetComponent<Text>().text = newUserName;
				dialog.Find("Hint").gameObject.SetActive(true);
				dialog.Find("Hint").GetComponent<Text>().text = "The name is available!\nYour name change is ready.";
				dialog.Find("Buttons/2").gameObject.SetActive(false);
				dialog.Find("Buttons/ButtonJewels").gameObject.SetActive(true);
				// The cost shown on the jewel button comes from the "name_change" entry's price.
				dialog.Find("Buttons/ButtonJewels/Cost").GetComponent<Text>().text = Goodie.ForUIPopupAsDictionaryByCode["name_change"].price.ToString();
				dialog.Find("LoadingImage").gameObject.SetActive(false);
				break;
			// NOT_AVAILABLE and NOT_VALID use the same layout, MiddleLabel and Hint with Buttons/2
			// relabelled "OK", and differ only in their messages.
			case Step.NOT_AVAILABLE:
				dialog.Find("TopLabel").gameObject.SetActive(false);
				dialog.Find("InputField").gameObject.SetActive(false);
				dialog.Find("MiddleLabel").gameObject.SetActive(true);
				dialog.Find("MiddleLabel").GetComponent<Text>().text = "Name in use";
				dialog.Find("Hint").gameObject.SetActive(true);
				dialog.Find("Hint").GetComponent<Text>().text = "Sorry, the name is already in use.\nPlease try another one.";
				dialog.Find("Buttons/2").gameObject.SetActive(true);
				dialog.Find("Buttons/2/Text").GetComponent<Text>().text = "OK";
				dialog.Find("Buttons/ButtonJewels").gameObject.SetActive(false);
				dialog.Find("LoadingImage").gameObject.SetActive(false);
				break;
			case Step.NOT_VALID:
				dialog.Find("TopLabel").gameObject.SetActive(false);
				dialog.Find("InputField").gameObject.SetActive(false);
				dialog.Find("MiddleLabel").gameObject.SetActive(true);
				dialog.Find("MiddleLabel").GetComponent<Text>().text = "Name not valid";
				dialog.Find("Hint").gameObject.SetActive(true);
				dialog.Find("Hint").GetComponent<Text>().text = "Sorry, the name is not valid.\nPlease try another one.";
				dialog.Find("Buttons/2").gameObject.SetActive(true);
				dialog.Find("Buttons/2/Text").GetComponent<Text>().text = "OK";
				dialog.Find("Buttons/ButtonJewels").gameObject.SetActive(false);
				dialog.Find("LoadingImage").gameObject.SetActive(false);
				break;
			}
		}
	}
}
