/*
 * Fills a capture popup for the current creature with three ball options: basic, one matching the
 * creature's first type, and master. Show reads the player's counts of the type and master balls
 * into typeCount and masterCount. A count of zero turns that ball grey and swaps its use button
 * for a purchase button showing the offer's amount and price. Each option also gets its capture
 * chance as a whole percentage. Closing the popup tells the battle scene the capture was skipped
 * before running the base close.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
    public partial class CaptureDialog : Dialog {
        public override void Show(Transform dialog) {
            dialog.Find("Title").GetComponent<Text>().text = creature.name;
            // The sprite names come from the lowercased first type name plus a fixed prefix or
            // suffix, so every type needs matching sprites in the "items" set.
            dialog.Find("Type").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("items", creature.FirstTypeName.ToLower() + "_ball");
            dialog.Find("Type/Frame").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("items", "count_" + creature.FirstTypeName.ToLower());
            // Capitalises only the first letter, so "fire" shows as "Fire"; an empty type name
            // would throw at index 0.
            dialog.Find("Buttons/Type/Text").GetComponent<Text>().text = Char.ToUpper(creature.FirstTypeName[0]) + creature.FirstTypeName.Substring(1);

            typeCount = Player.ItemCount(Item.BallTypeFor(creature.firstType));
            masterCount = Player.ItemCount(Item.Type.BALL_M);

            // NumberFormatInfo.CurrentInfo is read-only, so it is cloned before the pattern is
            // changed.
            var percentInfo = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
            // Pattern 1 is "n%" with no space, so with the p0 format 0.25 shows as "25%".
            percentInfo.PercentPositivePattern = 1;

            // basic ball
            dialog.Find("Basic").GetComponent<Image>().color = Color.white;
            dialog.Find("BasicPrice").gameObject.SetActive(true);
            dialog.Find("Buttons/Basic").gameObject.SetActive(true);
            // The p format multiplies by 100, so captureBallChance must be a fraction: 0.4 shows
            // as "40% Chance".
            dialog.Find("BasicChance").gameObject.GetComponent<Text>().text = String.Format(percentInfo, "{0:p0} Chance", Player.VIPLevel.captureBallChance);

            // type ball
            if (typeCount == 0) {
                // The offer is looked up by the creature's first type, so the price matches the
                // ball being shown.
                var goodie = Goodie.GetByBallTypeFor(creature.firstType);
                dialog.Find("Type").GetComponent<Image>().color = InactiveBallColor;
                dialog.Find("TypePrice").gameObject.SetActive(true);
                dialog.Find("Type/Frame/Count").GetComponent<Text>().text = "0";
                dialog.Find("TypePrice").GetComponent<Text>().text = String.Format("Buy {0:n0} for", goodie.amount);
                dialog.Find("Buttons/Type").gameObject.SetActive(false);
                dialog.Find("Buttons/PremiumType").gameObject.SetActive(true);
                dialog.Find("Buttons/PremiumType/Text").GetComponent<Text>().text = String.Format("{0:n0}", goodie.price);
            } else {
                dialog.Find("Type").GetComponent<Image>().color = Color.white;
                dialog.Find("TypePrice").gameObject.SetActive(false);
                // The number is capped at MaxBallValue for display only; typeCount itself keeps
                // the full value.
                dialog.Find("Type/Frame/Count").GetComponent<Text>().text = String.Format("{0:n0}", Math.Min(typeCount, MaxBallValue));
                dialog.Find("Buttons/Type").gameObject.SetActive(true);
                dialog.Find("Buttons/PremiumType").gameObject.SetActive(false);
            }

            dialog.Find("TypeChance").gameObject.GetComponent<Text>().text = String.Format(percentInfo, "{0:p0} Chance", GameVar.Instance.ballTypeCapturePct);

            // master ball
            if (masterCount == 0) {
                // Indexing the dictionary throws KeyNotFoundException if no offer has the code
                // "master_ball".
                var goodie = Goodie.ForUIPopupAsDictionaryByCode["master_ball"];
                dialog.Find("Master").GetComponent<Image>().color = InactiveBallColor;
                dialog.Find("MasterPrice").gameObject.SetActive(true);
                dialog.Find("Master/Frame/Count").GetComponent<Text>().text = "0";
                dialog.Find("MasterPrice").GetComponent<Text>().text = String.Format("Buy {0:n0} for", goodie.amount);
                dialog.Find("Buttons/Master").gameObject.SetActive(false);
                dialog.Find("Buttons/PremiumMaster").gameObject.SetActive(true);
                dialog.Find("Buttons/PremiumMaster/Text").GetComponent<Text>().text = String.Format("{0:n0}", goodie.price);
            } else {
                dialog.Find("Master").GetComponent<Image>().color = Color.white;
                dialog.Find("MasterPrice").gameObject.SetActive(false);
                dialog.Find("Master/Frame/Count").GetComponent<Text>().text = String.Format("{0:n0}", Math.Min(masterCount, MaxBallValue));
                dialog.Find("Buttons/Master").gameObject.SetActive(true);
                dialog.Find("Buttons/PremiumMaster").gameObject.SetActive(false);
            }

            dialog.Find("MasterChance").gameObject.GetComponent<Text>().text = String.Format(percentInfo, "{0:p0} Chance", GameVar.Instance.ballMasterCapturePct);
        }

        override public bool CloseButtonPressed () {
            // The battle scene is told first, then the base handler closes the popup.
            Zomon.BattleScene.CaptureSkipped ();
            base.CloseButtonPressed ();
            return true;
        }
    }
}
