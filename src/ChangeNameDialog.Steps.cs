/*
 * Handles the left button of the name-change dialog by moving through Step: INPUT reads the typed
 * name and sends a CheckName request, AVAILABLE sends the name-change purchase, and CHECKING,
 * NOT_AVAILABLE and NOT_VALID go back to INPUT; each handled step redraws the dialog.
 */
using UnityEngine;
using UnityEngine.UI;

public partial		 class Popup : PopupController {
	public partial class ChangeNameDialog : Dialog {

		public enum							Step { INPUT, CHECKING, AVAILABLE, NOT_AVAILABLE, NOT_VALID, CHANGING }
		
		
		public override bool LeftButtonPressed() {
			Debug.Log("LeftButtonPressed");
			switch ( step ) {
			case Step.INPUT:
				newUserName							= changeNameDialog.Find( "InputField" ).GetComponent<InputField>().text;
				step								= Step.CHECKING;				
				new CheckName(newUserName).Send();
				Show( changeNameDialog );
				break;
			case Step.CHECKING:
				step								= Step.INPUT;
				Show( changeNameDialog );
				break;
			case Step.AVAILABLE:
				// The purchase callback closes the popup and greets the player with the new name.
				var message							= PurchaseGoodie.NameChange( newUserName, delegate() { Zomon.Popup.Hide(); Zomon.Popup.ShowMessageDialog( "Purchase completed", "Welcome to Zomon, "+newUserName+"!" ); } );
				message.Send();
				step								= Step.CHANGING;
				Show( changeNameDialog );
				break;
			case Step.NOT_AVAILABLE:
				step								= Step.INPUT;
				Show( changeNameDialog );
				break;
			case Step.NOT_VALID:
				step								= Step.INPUT;
				Show( changeNameDialog );
				break;
			}
			return true;
		}
	}
}
