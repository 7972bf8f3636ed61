/*
 * Builds the daily rewards grid: one cell per DailyReward.List entry, cloned from a hidden
 * template, under a header that either promotes VIP or offers to buy a higher reward multiplier.
 * Each cell is reset to a blank state, styled as today's, open, missed or closed, and then given
 * an icon and amount from its item string. Only today's cell and missed cells get click listeners.
 * Sprites are loaded from SpriteLibrary on first use and kept in fields for later cells and later
 * Show calls.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public partial class Popup : PopupController {
	private partial class DailyRewardsDialog : Dialog {
		/// <summary>
		/// Kept from Show so UpdateTip can reach the tip label.
		/// </summary>
		Transform							dialog;
		Sprite								spriteBgOpen;
		Sprite								spriteBgCurrent;
		Sprite								spriteBgClosed;
	
		Sprite								spritePotionPM;
		Sprite								spritePotionPSM;
		Sprite								spritePotionHardCoins;
		Sprite								spritePotionSoftCoins;
		string								nextAction;

		public DailyRewardsDialog() {
			width							= 940;
			height							= 1520;
			offsetY							= -20;
			objectName						= "DailyRewards";
			backgroundDetail				= false;
		}

		/// <summary>
		/// Handles only the vip button, and returns false for every button.
		/// </summary>
		public override bool CustomButtonPressed( string button ) {
			if ( button == "vip" ) {
				Zomon.Popup.ShowVIPLevels();
			}
			return false;
		}

		public override void Show( Transform dialog ) {
			this.dialog						= dialog;
			var cell						= dialog.Find( "Prefab" ).gameObject.GetComponent<RectTransform>();
			cell.gameObject.SetActive( false );

			//setup multiplier
			var multiplier					= dialog.Find( "Layout/Multiplier" );
			// In VIP mode only the VIP button and label show, worded by whether the player has a
			// VIP level. Otherwise a positive multiplyPrice offers the next multiplier, so
			// multiplier 2 advertises x3 at that price, and zero or less shows the maximum-reached
			// label.
			if ( DailyReward.Instance.useVipMultiplier ) {
				multiplier.Find( "VIP Button" ).gameObject.SetActive( true );
				multiplier.Find( "Button" ).gameObject.SetActive( false );
				multiplier.Find( "Label" ).gameObject.SetActive( true );
				multiplier.Find( "Label" ).gameObject.GetComponent<Text>().text = (Player.VIP == 0) ? "Multiply your rewards!" : "Increase your rewards!";
				multiplier.Find( "VIP Button/Label" ).GetComponent<Text>().text = (Player.VIP == 0) ? "Become" : "Increase";
			} else {
				bool canMultiply			= DailyReward.Instance.multiplyPrice > 0;
				if ( canMultiply ) {
					multiplier.Find( "Label" ).gameObject.GetComponent<Text>().text = string.Format( "Increase x{0} your daily rewards", DailyReward.Instance.multiplier + 1 );
					multiplier.Find( "Button/Cost" ).gameObject.GetComponent<Text>().text = string.Format( "{0}", DailyReward.Instance.multiplyPrice );
				} else {
					multiplier.Find( "Label Full" ).gameObject.GetComponent<Text>().text = string.Format( "Reached maximum rewards multiplier: x{0}", DailyReward.Instance.multiplier );
				}
				multiplier.Find( "Label" ).gameObject.SetActive( canMultiply );
				multiplier.Find( "VIP Button" ).gameObject.SetActive( false );
				multiplier.Find( "Button" ).gameObject.SetActive( canMultiply );
				multiplier.Find( "Label Full" ).gameObject.SetActive( !canMultiply );
			}

			multiplier.gameObject.SetActive(true);
			dialog.Find( "Layout/Multiplier/Rotating Icon" ).gameObject.SetActive( false );

			Transform transformContents = dialog.Find( "Layout/Contents" );

			// wipes existing reward cells
			for ( int i = 0; i < transformContents.childCount; i++ ) {
				GameObject child = transformContents.GetChild( i ).gameObject;
				GameObject.Destroy( child );
			}

			// Cells are named R1, R2 and so on after their 1-based day.
			for ( int i = 0; i < DailyReward.List.Count; i++ ) {
				GameObject rewardCell		= Object.Instantiate( cell.gameObject ) as GameObject;
				rewardCell.name				= "R"+(i+1);
				FillRewardCell( rewardCell, i );
				rewardCell.transform.SetParent( transformContents, false );  //(parent, boolean) , if false, it doesn't make copies with strange sizes... wow
				rewardCell.SetActive( true );
			}
			UpdateTip();
		}

		/// <summary>
		/// Every child the branches below may show is hidden first, so a cell's look depends only
		/// on its reward and the DailyReward state. The band shows only with a multiplier above 1.
		/// </summary>
		void FillRewardCell( GameObject cell, int position ) {
			Transform								t						= cell.transform;
			DailyReward.RewardCell					_reward				= DailyReward.List[position];
			GameObject									prefab				= t.Find( "Cell Button" ).gameObject;
			prefab.SetActive( false );
			GameObject									zomon				= t.Find( "Content" ).gameObject;
			zomon.SetActive( false );
			GameObject									slot				= t.Find( "Creature Slot" ).gameObject;
			slot.SetActive( false );
			GameObject									amount				= t.Find( "Amount" ).gameObject;
			amount.SetActive( false );
			GameObject									bg					= t.Find( "Bg" ).gameObject;
			bg.SetActive( true );
			GameObject									bgDark				= t.Find( "Bg dark" ).gameObject;
			bgDark.SetActive( false );
			GameObject									check_open			= t.Find( "Check open" ).gameObject;
			check_open.SetActive( false );
			GameObject									check_missed		= t.Find( "Check missed" ).gameObject;
			check_missed.SetActive( false );
			GameObject									recover				= t.Find( "Recover Missing Button" ).gameObject;
			recover.SetActive( false );
			GameObject									alert				= t.Find( "Alert" ).gameObject;
			alert.SetActive( false );
			GameObject									rotating			= t.Find( "Rotating Icon" ).gameObject;
			rotating.SetActive( false );

			GameObject									band				= t.Find( "Band" ).gameObject;
			band.SetActive( (DailyReward.Instance.multiplier > 1) );
			if ( band.activeSelf ) {
				band.transform.Find( "Text" ).gameObject.GetComponent<Text>().text = string.Format( "Amount x{0}", DailyReward.Instance.multiplier );
			}

			//Current-day reward
			if ( position+1 == DailyReward.Instance.currentDay ) {
				if ( spriteBgCurrent == null ) {
					spriteBgCurrent			= SpriteLibrary.GetSprite( "daily_rewards", "daily_potion_square_pending" );
				}
				bg.GetComponent<Image>().sprite = spriteBgCurrent;
				alert.SetActive( true );

				prefab.SetActive( true );
				Image							image;
				// The button highlights the creature image for zomon rewards and the item image
				// otherwise.
				if ( _reward.item.StartsWith( "zomon/" ) ) {
					image						= slot.transform.Find( "Creature" ).gameObject.GetComponent<Image>();
				} else {
					image						= zomon.GetComponent<Image>();
				}
				prefab.GetComponent<Button>().targetGraphic = image;
				int								pos						= position;
				prefab.GetComponent<Button>().onClick.AddListener(
				() => {
					OpenRewardPressed( pos );
				} );

			//already open reward
			} else if ( _reward.state == DailyReward.State.OPEN ) {
				if ( spriteBgOpen == null ) {
					spriteBgOpen			= SpriteLibrary.GetSprite( "daily_rewards", "daily_potion_square_buyed" );
				}
				bg.GetComponent<Image>().sprite = spriteBgOpen;
				check_open.SetActive( true );

			//missed reward
			} else if ( _reward.state == DailyReward.State.MISSED ) {
				bg.SetActive( false );
				bgDark.SetActive( true );
				check_missed.SetActive( true );
				recover.SetActive( true );
				// Missed cells show the recovery price and call RecoverMissedPressed with their
				// index.
				recover.transform.Find( "Cost" ).gameObject.GetComponent<Text>().text	= string.Format( "{0:n0}", DailyReward.Instance.recoverPrice );
				int							pos						= position;
				recover.GetComponent<Button>().onClick.AddListener(
					() => {
						RecoverMissedPressed( pos );
					} );

				//adjust because the purple line
				amount.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2( -19, 82 );

			//disabled future reward
			} else if ( _reward.state == DailyReward.State.CLOSED ) {
				if ( spriteBgClosed == null ) {
					spriteBgClosed			= SpriteLibrary.GetSprite( "daily_rewards", "daily_potion_square_basic" );
				}
				bg.GetComponent<Image>().sprite = spriteBgClosed;
			}
			// Potions match exactly, coin strings carry a per-unit value after an 11-character
			// prefix, and zomon strings carry a creature id after a 6-character prefix. Amounts
			// include the multiplier: hard_coins/50 with amount 2 and multiplier 3 shows x300.
			if ( _reward.item != null ) {
				if ( _reward.item.Equals( "potion/PM" ) ) {
					if ( spritePotionPM	== null ) {
						spritePotionPM			= SpriteLibrary.GetSprite( "daily_rewards", "daily_potion_m" );
					}
					zomon.GetComponent<Image>().sprite = spritePotionPM;
					zomon.SetActive( true );
					amount.transform.GetComponent<Text>().text = string.Format( "x{0}", FormatAmount( DailyReward.Instance.multiplier * _reward.amount ) );
					amount.SetActive( true );
				} else if ( _reward.item.Equals( "potion/PSM" ) ) {
					if ( spritePotionPSM == null ) {
						spritePotionPSM		= SpriteLibrary.GetSprite( "daily_rewards", "daily_potion_sm" );
					}
					zomon.GetComponent<Image>().sprite	= spritePotionPSM;
					zomon.SetActive( true );
					amount.transform.GetComponent<Text>().text = string.Format( "x{0}", FormatAmount( DailyReward.Instance.multiplier * _reward.amount ) );
					amount.SetActive( true );
				} else if ( _reward.item.StartsWith( "hard_coins/" ) ) {
					if ( spritePotionHardCoins == null ) {
						spritePotionHardCoins = SpriteLibrary.GetSprite( "daily_rewards", "daily_jewels" );
					}
					zomon.GetComponent<Image>().sprite = spritePotionHardCoins;
					zomon.SetActive( true );
					int							price				= int.Parse( _reward.item.Substring( 11 ) );
					amount.transform.GetComponent<Text>().text = string.Format( "x{0}", FormatAmount( DailyReward.Instance.multiplier * _reward.amount * price ) );
					amount.SetActive( true );
				} else if ( _reward.item.StartsWith( "soft_coins/" ) ) {
					if ( spritePotionSoftCoins == null ) {
						spritePotionSoftCoins = SpriteLibrary.GetSprite( "daily_rewards", "daily_gold" );
					}
					zomon.GetComponent<Image>().sprite = spritePotionSoftCoins;
					zomon.SetActive( true );
					int							price				= int.Parse( _reward.item.Substring( 11 ) );
					amount.transform.GetComponent<Text>().text = string.Format( "x{0}", FormatAmount( DailyReward.Instance.multiplier * _reward.amount * price ) );
					amount.SetActive( true );
				} else if ( _reward.item.StartsWith( "zomon/" ) ) {
					int							id					= int.Parse( _reward.item.Substring( 6 ) );
					Creature					creature;
					// An id missing from Creature.byId leaves the cell with no icon and no amount.
					if ( Creature.byId.TryGetValue( id, out creature ) ) {
						slot.SetActive( true );
						CreatureIconBuilder.Update( slot, creature );
						amount.transform.GetComponent<Text>().text = string.Format( "x{0}", FormatAmount( DailyReward.Instance.multiplier * _reward.amount ) );
						amount.SetActive( true );
					}
				}
			}
		}

		/// <summary>
		/// Shortens totals by truncating: 2,500,000 becomes 2M and 1,500 becomes 1K. Exactly 1,000
		/// is not above its threshold and prints as 1,000, and exactly 1,000,000 prints as 1,000K.
		/// </summary>
		string FormatAmount( int amount ) {
			if (amount > 1000000) {
				return string.Format( "{0:n0}M", (int)( amount / 1000000 ) );
			}
			if (amount > 1000) {
				return string.Format( "{0:n0}K", (int)(amount / 1000.0) );
			}
			return string.Format( "{0:n0}", amount );
		}

		/// <summary>
		/// With currentDay 0 no cell is marked as today, and the tip asks the player to come back
		/// tomorrow.
		/// </summary>
		void UpdateTip() {
			if ( DailyReward.Instance.currentDay != 0 ) {
				dialog.Find( "Layout/Tip" ).gameObject.GetComponent<Text>().text = "Tap the golden box to obtain today's rewards";
			} else {
				dialog.Find( "Layout/Tip" ).gameObject.GetComponent<Text>().text = "Come back tomorrow to collect more rewards";
			}
		}
	}
}
