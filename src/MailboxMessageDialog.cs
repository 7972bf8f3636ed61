/*
 * Shows one mailbox message and lets the player claim its rewards or delete it. Messages with
 * rewards show Claim and lay the prizes out in two rows; messages without rewards show Delete and
 * hide the rewards area. Both actions send a DiscardMailboxMessage request. Claim locks the GUI
 * and removes the message locally only once the request succeeds, then hides the popup. Delete
 * removes the message locally at once and only logs a failure. Update makes the popup's height
 * follow the content layout.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

public partial class Popup {
    public class MailboxMessageDialog : Dialog {
        MailboxMessage msg;
        Transform layout;

        public MailboxMessageDialog(MailboxMessage msg) {
            width = 980.0f;
            height = 1200.0f;
            objectName = "MailboxMessage";
            this.msg = msg;
        }

        public override void Show (Transform dialog) {
            layout = dialog.Find("Layout");

            layout.Find("Title").GetComponent<Text>().text = msg.title;
            layout.Find("Sender").GetComponent<Text>().text = msg.sender;
            layout.Find("Text").GetComponent<Text>().text = msg.body;
            layout.Find("Buttons/Rotating Icon").gameObject.SetActive(false);

            var claimButtonContainer = layout.Find("Buttons/Claim");
            claimButtonContainer.GetComponent<CanvasGroup>().alpha = 1.0f;

            var Container = layout.Find("Rewards");
                
            if (msg.rewards.Length > 0) {

                layout.Find("Buttons/Delete").gameObject.SetActive(false);
                claimButtonContainer.gameObject.SetActive(true);

                // Each reward string is turned into a Prize.
                List<Prize> prizes = new List<Prize>(Array.ConvertAll(msg.rewards, (Converter<string, Prize>)(n => new Prize(n))));
                List<Prize> secondLine = new List<Prize>();

                // The first row gets the larger half. With 5 prizes, centerIndex is (1+5)/2 = 3,
                // so the loop moves prizes 3 and 4 to the second row and leaves 3 in the first.
                int centerIndex = (1 + prizes.Count()) / 2;
                while(prizes.Count() > centerIndex) {
                    secondLine.Add(prizes[centerIndex]);
                    prizes.RemoveAt(centerIndex);
                }

                var firstLine = Container.Find("Line 1");
                // Unity's Destroy takes effect at the end of the frame, so childCount stays the
                // same while this loop runs and every old child gets removed.
                for(int num = 0; num < firstLine.childCount; num++) {
                    GameObject.Destroy(firstLine.GetChild(num).gameObject);
                }
                var secondLineContainer = Container.Find("Line 2");
                for(int num = 0; num < secondLineContainer.childCount; num++) {
                    GameObject.Destroy(secondLineContainer.GetChild(num).gameObject);
                }

                var options = RewardsListBuilder.Options.SHOW_ZOMON_ICON_X;
                RewardsListBuilder.Update(Container.Find("Line 1"), prizes, Color.black, options);
                RewardsListBuilder.Update(Container.Find("Line 2"), secondLine, Color.black, options);


            } else {
                layout.Find("Buttons/Delete").gameObject.SetActive(true);
                claimButtonContainer.gameObject.SetActive(false);
                Container.gameObject.SetActive(false);
            }
        }

        public override void Update (Transform dialog) {
            // The height is the layout's current height plus 200, so the popup grows or shrinks
            // with the message text and reward rows.
            height = layout.GetComponent<RectTransform>().rect.height + 200;
        }

        override public bool RightButtonPressed() { // claim rewards
            // The GUI stays locked until one of the two handlers below unlocks it.
            Zomon.LoadingOverlay.LockGUIWithoutMessage();
            var request = new DiscardMailboxMessage(msg);
            request.MessageFailed += (string error) => { // .MessageSent is Claim success
                Zomon.LoadingOverlay.UnlockGUI();
                Debug.Log("Received error in DiscardMailboxMessage: " + error);
                // On failure the Claim button is shown again and the spinner hidden, so the player
                // can try again.
                layout.Find("Buttons/Claim").GetComponent<CanvasGroup>().alpha = 1.0f;
                layout.Find("Buttons/Rotating Icon").gameObject.SetActive(false);
                return true;
            };
            request.MessageSent += () => {
                Zomon.LoadingOverlay.UnlockGUI();
                // The message is removed locally only after the request succeeds.
                DeleteMessageFromMailbox();
                Zomon.Popup.Hide();
            };
            request.Send();

            var claimButtonContainer = layout.Find("Buttons/Claim");
            // The Claim button is hidden by alpha rather than deactivated, so the button row keeps
            // its place while the spinner shows.
            claimButtonContainer.GetComponent<CanvasGroup>().alpha = 0.0f;

            layout.Find("Buttons/Rotating Icon").gameObject.SetActive(true);

            return true;
        }

        public override bool ExtraButtonPressed() { // delete
            // The local copy is removed before the request is sent, and a failed request only logs
            // the error.
            DeleteMessageFromMailbox();

            var request = new DiscardMailboxMessage(msg);
            request.MessageFailed += (string error) => {
                Debug.Log("Received error in DiscardMailboxMessage: " + error);
                return true;
            };
            request.Send();
            return false;
        }


        void DeleteMessageFromMailbox() {
            // SingleOrDefault gives null when no message has this id, and then nothing changes; it
            // throws if more than one message has the id.
            var mailboxMsg = Player.MailboxMessages.SingleOrDefault (amsg => amsg.id == msg.id);
            if(mailboxMsg != null) {
                Player.MailboxMessages.Remove(mailboxMsg);
                Zomon.MailboxScreen.UpdateContents(true);
            }
        }

    }
}
