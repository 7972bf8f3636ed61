/*
 * Shows the details of one inventory item with a layout chosen by its category: balls get a
 * capture-chance text and no buttons, while potions and dust get a use button enabled only when
 * the player holds at least one. Descriptions are built from the item's element type and from game
 * and VIP settings.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public partial class Popup : PopupController {

	public class UseItemDialog : Dialog {		
		public ItemInstance						instance;
		Item									item;

		public UseItemDialog( ItemInstance instance ) {
			this.instance						= instance;
			this.item							= instance.item;
			objectName							= "UseItem";
			width								= 850;
			height								= 1050;
		} 

		/// <summary>
		/// Categories other than ball, potion and dust log an error and leave the layout as the
		/// prefab has it.
		/// </summary>
		public override void Show( Transform dialog ) {
			dialog.Find( "Title" ).GetComponent<Text>().text = "Details";
			switch ( item.category ) {
			case Item.Category.BALL:
				SetupForBall( dialog );
				break;
			case Item.Category.POTION:
				SetupForPotion( dialog );
				break;
			case Item.Category.DUST:
				SetupForDust( dialog );
				break;
			default:
				Debug.LogError("Unknown category!");
				break;
			}
		}
		
		void SetupForBall( Transform dialog ) {
			height								= 1000;
			dialog.Find( "Panel/Stat L").gameObject.SetActive( false );
			dialog.Find( "Description").GetComponent<Text>().text = ballDescription();
			dialog.Find( "Buttons").gameObject.SetActive( false );
			var panel							= dialog.Find( "Panel/Item").gameObject;
			ItemIconBuilder.Update( panel, item );
		}
		void SetupForPotion( Transform dialog ) {
			var potionXp						= dialog.Find( "Panel/Stat L");
			// The XP stat label shows only for potions; the other layouts hide it.
			potionXp.GetComponent<Text>().text	= string.Format( "XP +{0}", item.PotionXp() );
			potionXp.gameObject.SetActive( true );
			dialog.Find( "Description").GetComponent<Text>().text = potionDescription();
			dialog.Find( "Buttons/Use Item/Text").GetComponent<Text>().text = "Use Potion";
			dialog.Find( "Buttons").gameObject.SetActive( true );
			dialog.Find( "Buttons/Use Item").GetComponent<Button>().interactable = (Player.ItemCount( item.type ) > 0);
			var panel							= dialog.Find( "Panel/Item").gameObject;
			ItemIconBuilder.Update( panel, item );
		}
		void SetupForDust( Transform dialog ) {
			dialog.Find( "Panel/Stat L").gameObject.SetActive( false );
			dialog.Find( "Description").GetComponent<Text>().text = dustDescription();
			dialog.Find( "Buttons/Use Item/Text").GetComponent<Text>().text = "Use Dust";
			dialog.Find( "Buttons").gameObject.SetActive( true );
			dialog.Find( "Buttons/Use Item").GetComponent<Button>().interactable = (Player.ItemCount( item.type ) > 0);
			var panel							= dialog.Find( "Panel/Item").gameObject;
			ItemIconBuilder.Update( panel, item );
		}

		string								zomonTypeDescription() {
			// Element type NONE is described as any type of Zomon; others use the element's
			// display name.
			return (item.elementType == Item.ElementType.NONE) ? "any type of Zomon" : string.Format( "{0} type Zomons", item.ElementTypeName );
		}
		string								ballDescription() {
			// The chance is a fraction printed with P0, so 0.25 shows as a whole 25 percent. Basic
			// balls take it from the player's VIP level, master balls and the five typed balls
			// from GameVar; any other type logs an error and shows 0.
			var percentage						= 0f;
			switch ( item.type ) {
			case Item.Type.BALL_B:
				percentage						= Player.VIPLevel.captureBallChance;
				break;
			case Item.Type.BALL_M:
				percentage						= GameVar.Instance.ballMasterCapturePct;
				break;
			case Item.Type.BALL_A:
			case Item.Type.BALL_F:
			case Item.Type.BALL_E:
			case Item.Type.BALL_W:
			case Item.Type.BALL_D:
				percentage						= GameVar.Instance.ballTypeCapturePct;
				break;
			default:
				Debug.LogError("Unknown Item Type!");
				break;
			}
			return string.Format( "Captures {0} with {1:P0} probability of success.", zomonTypeDescription(), percentage );
		}
		string								potionDescription() {
			var potionXp						= item.PotionXp();
		    // D formatting accepts only integer types, so PotionXp must return one.
		    return string.Format( "Use it on {0} to increase their XP by {1:D} XP points.", zomonTypeDescription(), potionXp );
		}
		string								dustDescription() {
			return string.Format( "Use it on {0} to get one copy of the zomon with Level 1 stats.", zomonTypeDescription() );
		}
	}

}
