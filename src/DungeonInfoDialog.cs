/*
 * Holds the settings and label fields for a dungeon info popup, including four half-second
 * animation phase durations and an elapsed timer. The constructor sets the popup's size, vertical
 * offset and object name. It also stores whether the popup opens in rewards mode.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
    public partial class DungeonInfoDialog : Dialog {
        private const float START_DURATION = 0.5f;
        private const float COINS_DURATION = 0.5f;
        private const float XP_DURATION = 0.5f;
        private const float PAL_COINS_DURATION = 0.5f;
        
        private AnimationMode animationMode;
        private float elapsed;

        private bool eventMode;
        public bool rewardsMode;

        private Text coinsLabel;
        private Text coinsBonus;
        private Text xpLabel;
        private Text xpBonus;
        private Text palCoinsLabel;
        private Text palCoinsBonus;
        private Text eventCoinsLabel;
        private Text eventPointsLabel;
        private Transform prizeContainer;


        /// <summary>
        /// rewardsMode is public, so it can also be changed after construction.
        /// </summary>
        public DungeonInfoDialog (bool rewardsMode = false) {
            this.rewardsMode = rewardsMode;
            width = 920.0f;
            height = 1380.0f;
            offsetY = -50.0f;
            objectName = "DungeonInfo";
        }
    }
}
