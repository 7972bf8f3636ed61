/*
 * Lists the player's mailbox messages as cells keyed "UID:" plus the message id, each a prefab
 * clone inside a bare container. A rebuild destroys all cells first; otherwise only messages
 * without a cell get one, and existing cells keep their text and alert state. Clicking a cell
 * sends a read request when needed and opens the message popup; the request's MessageSent callback
 * hides the cell's alert icon by looking the key up again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

public class MailboxScreen : MonoBehaviour {
    /// <summary>
    /// Key to prefab clone, so the read callback can find a cell after the click.
    /// </summary>
    private Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();

    public Transform contents;
    public GameObject prefab;
    public GameObject emptyMailboxPanel;

    bool dirty = true;

    public bool Dirty {
        get {
            return dirty;
        } set {
            dirty = value;
            // UpdateContents does not read the stored flag; a refresh, always a full rebuild,
            // happens only here when the AutoHide reports the screen visible.
            if (GetComponent<AutoHide>().IsVisibleInHierarchy()) {
                UpdateContents();
            }
        }
    }   
    
    void Start() {
        prefab.SetActive(false);
    }
    
    void OnEnable() {
        UpdateContents();
    }

    public void UpdateContents(bool rebuild = true) { 
        int start = System.Environment.TickCount;
    
        if (rebuild) {
            for (int i = 0; i < contents.childCount; i++) {
                Destroy(contents.GetChild(i).gameObject);
            }
            contentsByUID.Clear();
        }
        
        List<MailboxMessage> mailboxMessages = Player.MailboxMessages;
        
        foreach (MailboxMessage message in mailboxMessages) {
            MailboxMessage msg = message;
        
            Transform contentsItem = null;
            Transform contentsItemParent = null;
                     
            string key = "UID:" + msg.id;
            if (contentsByUID.TryGetValue(key, out contentsItem)) {
				contentsItemParent = contentsItem.parent;
            }
            
            if (rebuild || contentsItem == null) {
                // add a container for it
			    var cellContainer = new GameObject();
			    cellContainer.SetActive(true);
			    cellContainer.name = key;
			    contentsItemParent = cellContainer.AddComponent<RectTransform>();
			    contentsItemParent.SetParent(contents, false);
            
                var cell = Instantiate(prefab); 
                cell.SetActive(true);
                contentsItem = cell.transform;
                contentsItem.SetParent(contentsItemParent, false);

                contentsItem.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

                contentsItem.Find("Panel/Title").GetComponent<Text>().text = msg.title;
                contentsItem.Find("Panel/From").GetComponent<Text>().text = msg.sender;
                // Year, month and day, with month and day not zero-padded.
                contentsItem.Find("Panel/Date").GetComponent<Text>().text = string.Format("{0:yyyy-M-d}", msg.sentAt);
                contentsItem.Find("Panel/Alert Icon").gameObject.SetActive(!msg.read);
                
                Button button = contentsItem.Find("Panel/View Button").GetComponent<Button>();
                // Captures this iteration's msg so each button opens its own message.
                button.onClick.AddListener(() => UserClickedMessage(msg));

                contentsByUID[key] = contentsItem;
            }
        }
        
        // Depends on the message list, not on how many cells exist.
        emptyMailboxPanel.SetActive(mailboxMessages.Count == 0);

        int ms = System.Environment.TickCount - start;

        if (ms > 100) {
            Debug.Log("Mailbox updated in " + ms + " ms");
        }
               
        // Do this a couple times because UI scrolling is messed up.
        StartCoroutine(ScrollToTop());
    }
    
    /// <summary>
    /// Sets the scroll view to its top (normalized 1) on ten consecutive frames; yield return 1
    /// just waits one frame.
    /// </summary>
    IEnumerator ScrollToTop() {
        for (int i = 0; i < 10; i++) {
            contents.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1;
            yield return 1;
        }
    }
    
    void UserClickedMessage(MailboxMessage mailboxMessage) {
        // Read messages skip the request. The callback looks the cell up again by id, so it finds
        // the current cell even after a rebuild, and does nothing if none exists.
        if (!mailboxMessage.read) {
            ReadMailboxMessage rmm = new ReadMailboxMessage(mailboxMessage.id);
            int msgId = mailboxMessage.id;
            rmm.MessageSent += delegate() {
                Transform contentsItem = null;
                string key = "UID:" + msgId;
                if (contentsByUID.TryGetValue(key, out contentsItem)) {
                    contentsItem.Find("Panel/Alert Icon").gameObject.SetActive(false);
                }
            };
            rmm.Send();
        }
        
        // The popup opens at once, without waiting for the read request.
        Zomon.Popup.ShowMailboxMessage(mailboxMessage);
    }
}
