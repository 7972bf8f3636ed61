/*
 * Confirmation dialogs for spending dust or potions on a creature, with a base class that builds
 * the creature header and level bar and two subclasses that each drive one button. Show stores the
 * player's stock in itemsLeft, and the subclasses lower only that local count, so itemsUsed is its
 * difference from the inventory. Nothing is consumed until CloseButtonPressed sends one
 * ConsumeItem with that count. The potion dialog feeds XP in frame by frame in Update, while the
 * dust dialog counts a single tap.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;

public partial class Popup : PopupController {

	public class ConfirmUseItemDialog : Dialog {
		protected int								itemsLeft;
		protected ItemInstance						itemInstance;
		protected CreatureInstance					creatureInstance;
		protected Text								levelBarText;
		protected Text								levelText;

		protected RectTransform						infoLevel;
		protected RectTransform						infoLevelMask;
		protected Text								descriptionText;
		protected GameObject						icon;
		protected Button							pressableButton;
		protected Button							tappableButton;
		protected StatsIncrementPopup				statsPopup;

		public ConfirmUseItemDialog( ItemInstance itemInstance, CreatureInstance creatureInstance ) {
			this.itemInstance					= itemInstance;
			this.creatureInstance				= creatureInstance.Copy();
			objectName							= "ConfirmUseItem";
			width								= 850;
			height								= 1000;
		}

		/// <summary>
		/// Queried from Player on every read rather than cached.
		/// </summary>
		protected int								inventoryItemsLeft {
			get {
				return Player.ItemCount( itemInstance.item.type );
			}
		}

		public int									itemsUsed {
			get {
				return inventoryItemsLeft - itemsLeft;
			}
		}

		/// <summary>
		/// Subclasses call this first, because it sets itemsLeft and looks up every widget they
		/// use. Each element icon copies its sprite from a sibling named by the first letter of the
		/// type's enum name, and the second icon is hidden when there is no second type.
		/// </summary>
		public override void Show( Transform dialog ) {
			itemsLeft							= inventoryItemsLeft;
			dialog.Find( "Title/Name" ).GetComponent<Text>().text = creatureInstance.Creature.name;
			if ( creatureInstance.Creature.secondType == Creature.Type.NONE ) {
				dialog.Find( "Info/Elements/2").gameObject.SetActive( false );
			} else {
				dialog.Find( "Info/Elements/2").gameObject.SetActive( true );
				dialog.Find( "Info/Elements/2").GetComponent<Image>().sprite = dialog.Find( "Info/Elements/"+ creatureInstance.Creature.secondType.ToString().Substring(0,1) ).GetComponent<Image>().sprite;
			}
			dialog.Find( "Info/Elements/1").GetComponent<Image>().sprite = dialog.Find( "Info/Elements/"+ creatureInstance.Creature.firstType.ToString().Substring(0,1) ).GetComponent<Image>().sprite;
			descriptionText						= dialog.Find( "Description" ).GetComponent<Text>();
			icon								= dialog.Find( "Icon" ).gameObject;
			levelBarText						= dialog.Find( "Info/Level/Label" ).GetComponent<Text>();
			levelText							= dialog.Find( "Info/Elements/Level" ).GetComponent<Text>();
			infoLevel							= dialog.Find( "Info/Level" ).GetComponent<RectTransform>();
			infoLevelMask						= dialog.Find( "Info/Level/Mask" ).GetComponent<RectTransform>();
			pressableButton						= dialog.Find( "Buttons/Pressable" ).GetComponent<Button>();
			tappableButton						= dialog.Find( "Buttons/Tappable" ).GetComponent<Button>();
			pressableButton.gameObject.SetActive( false );
			tappableButton.gameObject.SetActive( false );
			statsPopup							= dialog.GetComponent<StatsIncrementPopup>();
		}

		/// <summary>
		/// With nothing used it returns false and sends nothing. Otherwise it locks the GUI and
		/// sends one ConsumeItem for the whole count; success unlocks and hides the popup, failure
		/// only unlocks.
		/// </summary>
		public override bool CloseButtonPressed() {
			if ( itemsUsed == 0 ) {
				return false;
			}
			Zomon.Instance.loadingOverlay.LockGUI();
			var message							= new ConsumeItem( creatureInstance, itemInstance, itemsUsed );
			message.MessageSent					+= delegate ()     {
					Zomon.Instance.loadingOverlay.UnlockGUI();
					Zomon.Popup.Hide();
				};
			message.MessageFailed				+= delegate ( string error )     {
					Zomon.Instance.loadingOverlay.UnlockGUI();
					return false;
				};
			message.Send();
			return true;
		}

		/// <summary>
		/// Empty hooks; each subclass overrides the ones for the button it shows.
		/// </summary>
		public virtual void PressableButton_PointerDown( BaseEventData data ) {
		}

		public virtual void PressableButton_PointerUp( BaseEventData data ) {
		}

		public virtual void TappableButton_Tapped() {
		}
	}

	public class ConfirmUseDustDialog : ConfirmUseItemDialog {
		
		public ConfirmUseDustDialog( ItemInstance itemInstance, CreatureInstance creatureInstance ) : base( itemInstance, creatureInstance ) {
			
		}

		public override void Show( Transform dialog ) {
			base.Show( dialog );
			tappableButton.transform.Find( "Text").GetComponent<Text>().text = "Use Dust";
			tappableButton.gameObject.SetActive( true );
			UpdateContents();
		}

		/// <summary>
		/// Fills the bar with spent XP over the level's total: currentLevelExpended 300 and
		/// nextLevelPrice 700 give a 0.3 fill and the label 300/1,000. At the level limit the bar
		/// is full and reads Max level reached.
		/// </summary>
		void UpdateContents() {
			if ( creatureInstance != null ) {
				var barValue					= 1f;
				if ( creatureInstance.levelLimit > creatureInstance.level ) {
					barValue					= (float)creatureInstance.currentLevelExpended / (float)( creatureInstance.nextLevelPrice + creatureInstance.currentLevelExpended );
				}
				string levelBarString	= string.Format( "{0:n0}/{1:n0}", creatureInstance.currentLevelExpended, creatureInstance.nextLevelPrice + creatureInstance.currentLevelExpended );			
				if ( creatureInstance.level == creatureInstance.levelLimit ) {
					levelBarString		= "Max level reached";   
				}
				levelBarText.text		= levelBarString;
				levelText.text			= "Lv."+creatureInstance.level;
				infoLevelMask.SetSizeWithCurrentAnchors( RectTransform.Axis.Horizontal, infoLevel.sizeDelta.x * barValue );
				tappableButton.interactable	= ( itemsLeft > 0 );
				UpdateDescription();
				CreatureIconBuilder.Update( icon, creatureInstance );
			}
		}

		/// <summary>
		/// Counts at most one dust per dialog, since itemsUsed must still be zero, then calls
		/// XButtonPressed on the popup.
		/// </summary>
		public override void TappableButton_Tapped() {
			if ( tappableButton.interactable && itemsUsed == 0 ) {
				itemsLeft					--;
				UpdateDescription();
				Zomon.Popup.XButtonPressed();
			}
		}

		void UpdateDescription() {
			descriptionText.text				= string.Format( "Dust: x{0:n0}", itemsLeft );
		}
	}

	public class ConfirmUsePotionDialog : ConfirmUseItemDialog {
		/// <summary>
		/// drinking is set while the button is held; animating while drunk XP is still being
		/// applied.
		/// </summary>
		bool										drinking;
		bool										animating;
		/// <summary>
		/// XP from potions already counted as used but not yet given to the creature.
		/// </summary>
		int											potionContents;
		public float								potionsPerSecond									= 2;

		public ConfirmUsePotionDialog( ItemInstance itemInstance, CreatureInstance creatureInstance ) : base( itemInstance, creatureInstance ) {
		}

		public override void Show( Transform dialog ) {
			base.Show( dialog );
			potionContents						= 0;
			pressableButton.transform.Find( "Text").GetComponent<Text>().text = "Use Potion";
			pressableButton.gameObject.SetActive( true );
			UpdateContents();
		}

		/// <summary>
		/// Drains potionContents at potionsPerSecond potions' worth of XP per second: 2 per second,
		/// PotionXp 100 and a 0.016 s frame give round(3.2) = 3 XP, capped at what is left.
		/// Reaching the level limit stops everything, disables the button and releases it;
		/// otherwise, while held with nothing left to drain, the next potion is drunk.
		/// </summary>
		public override void Update( Transform dialog ) {
			if ( animating ) {
				var potionsConsumed				= Mathf.RoundToInt( potionsPerSecond * itemInstance.item.PotionXp() * Time.deltaTime );
				potionsConsumed					= Mathf.Min( potionsConsumed, potionContents );
				potionContents					-= potionsConsumed;
				if ( potionContents <= 0 ) {
					Debug.Log( string.Format( "Consumed {0} potions", itemsUsed ) );
					animating					= false;
				}
				var oldLevel					= creatureInstance.level;
				// Level is compared before and after so a level gained during this frame's share
				// shows Level Up.
				creatureInstance.GainXp( potionsConsumed );
				if ( creatureInstance.level > oldLevel ) {
					statsPopup.ShowString( "Level Up!" );
				}
				if ( creatureInstance.level == creatureInstance.levelLimit ) {
					animating					= false;
					drinking					= false;
					pressableButton.interactable= false;
					SimulateDrink_PointerUp();
				}
				UpdateContents();
			} 
			if ( drinking && potionContents <= 0 && !drinkPotion() ) {
				Debug.Log( "No potions left!" );
			}
		}

		void UpdateContents() {
			if ( creatureInstance != null ) {
				var barValue					= 1f;
				if ( creatureInstance.levelLimit > creatureInstance.level ) {
					barValue					= (float)creatureInstance.currentLevelExpended / (float)( creatureInstance.nextLevelPrice + creatureInstance.currentLevelExpended );
				}
				string levelBarString	= string.Format( "{0:n0}/{1:n0}", creatureInstance.currentLevelExpended, creatureInstance.nextLevelPrice + creatureInstance.currentLevelExpended );			
				if ( creatureInstance.level == creatureInstance.levelLimit ) {
					levelBarString		= "Max level reached";   
				}
				levelBarText.text		= levelBarString;
				levelText.text			= "Lv."+creatureInstance.level;
				infoLevelMask.SetSizeWithCurrentAnchors( RectTransform.Axis.Horizontal, infoLevel.sizeDelta.x * barValue );
				// Unlike the dust dialog, the button also needs the creature below its level
				// limit.
				pressableButton.interactable= creatureInstance.level < creatureInstance.levelLimit && itemsLeft > 0;
				UpdateDescription();
				CreatureIconBuilder.Update( icon, creatureInstance );
			}
		}

		/// <summary>
		/// Takes one potion from the local count and queues its XP; using the last one disables and
		/// releases the button. Returns false when none are left.
		/// </summary>
		bool drinkPotion() {
			if ( itemsLeft > 0 ) {
				itemsLeft						--;
				potionContents					+= itemInstance.item.PotionXp();
				animating						= true;
				if ( itemsLeft == 0 ) {
					pressableButton.interactable= false;
					SimulateDrink_PointerUp();
				}
				return true;
			} 
			return false;
		}
		
		/// <summary>
		/// Drinks one potion at once and marks the button held so Update keeps drinking; with none
		/// left it shows the not-enough-potions message and drinkPotion does nothing.
		/// </summary>
		public override void PressableButton_PointerDown( BaseEventData data ) {
			if ( pressableButton.interactable ) {
				if ( itemsLeft == 0 ) {
					Zomon.Popup.NotEnoughPotions();
				}
				drinkPotion();
				drinking						= true;
			}
		}
		
		public override void PressableButton_PointerUp( BaseEventData data ) {
			if ( drinking ) {
				drinking						= false;
			}
		}

		/// <summary>
		/// Sends a synthetic pointer-up to the button's IPointerUpHandler components, as if the
		/// player let go.
		/// </summary>
		void SimulateDrink_PointerUp() {
			ExecuteEvents.Execute<IPointerUpHandler>( pressableButton.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler );
		}

		void UpdateDescription() {
			descriptionText.text				= string.Format( "Potions: x{0:n0}", itemsLeft );
		}
	}
}
