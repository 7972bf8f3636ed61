/*
 * Shows the messages of IMConversation.instance as sent or received cells under `contents`, and
 * caches each cell in contentsByUID under "UID:" plus the message id. UpdateContents either
 * rebuilds every cell or reconciles the cache: it adds cells for new messages and destroys cells
 * whose ids are no longer in the message list. Update refreshes message dates once a second. Text
 * typed into the input is trimmed and sent as SendIMMessage unless the conversation is blocked.
 * AppendedIMMsg redraws for an appended message and, for a received one, sets a flag so that
 * OnDisable sends MarkIMConversationRead once. OnDisable then clears IMConversation.instance, so
 * it must be set again before the screen is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class IMMessagesScreen : MonoBehaviour {
  public Transform contents;
  public GameObject prefabSent;
  public GameObject prefabReceived;
  public GameObject emptyPanel;
  public InputField textInput;
  public Text username;

  Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();
  bool dirty = true;
  float updateInterval = 1f;
  float elapsed;
  /// <summary>
  /// Set by AppendedIMMsg for received messages, reset in OnEnable and consumed in OnDisable.
  /// </summary>
  bool markConversationAsRead = false;
  public bool Dirty {
    get {
      return this.dirty;
    }
    set {
      this.dirty = value;
      if (this.GetComponent<AutoHide>().IsVisibleInHierarchy()) {
        UpdateContents();
      }
    }
  }

  void Start() {
    prefabSent.SetActive(false);
    prefabReceived.SetActive(false);
    // onEndEdit fires whenever editing ends, not only on submit; ProcessInput ignores empty text.
    textInput.onEndEdit.AddListener(new UnityEngine.Events.UnityAction<string>((string arg0) => {
      ProcessInput(textInput);
    }));
  }

  void OnEnable() {
    elapsed = 0f;
    markConversationAsRead = false;
    textInput.text = string.Empty;
    // The default argument makes this a full rebuild on every show.
    UpdateContents();
  }

  void OnDisable() {
    // One read marker covers any number of messages received during the visit.
    if (markConversationAsRead) {
      Debug.Log("IMMessageScreen sending pending MarkIMConversationRead message");
      (new MarkIMConversationRead(IMConversation.instance)).Send();
    }

    // While this is null, UpdateContents returns early and OnApplicationPause skips the reload.
    IMConversation.instance = null;
  }

  void OnApplicationPause (bool pauseStatus) {
    if (! pauseStatus && IMConversation.instance != null) {
      Debug.Log("IMMessagesScreen reloading messages because application reactivated");
      var message = (new GetIMMessages(IMConversation.instance.id));
            // Redraws fully once the request raises MessageSent.
            message.MessageSent += () => UpdateContents();
            message.Send();
        }
    }

    // every seconds, update latest message timings
    void Update() {
        elapsed += Time.deltaTime;
        if (elapsed > updateInterval) {
            elapsed -= updateInterval;
            foreach (IMMessage msg in IMConversation.instance.messages) {
                string uid = "UID:" + msg.id;
                Transform existing = null;
                if (contentsByUID.TryGetValue(uid, out existing)) {
                    existing.Find("Panel/Date").GetComponent<Text>().text = msg.date.ToRelativeDateString();
                }
            }
        }
    }

    public void UpdateContents(bool rebuild = true) {
        if (IMConversation.instance == null) return;

        username.text = IMConversation.instance.name;

        // A pending dirty flag overrides the argument and is consumed here.
        if (dirty) {
            rebuild = true;
            dirty = false;
        }

        int startTime = Environment.TickCount;
        if (rebuild) {
            // Delete all existing messages
            for (int i = 0; i < contents.childCount; i++) {
                // Destroy is deferred, so every child is still visited while the loop runs.
                Destroy(contents.GetChild(i).gameObject);
            }

            // Delete all cached messages
            contentsByUID.Clear();
        }

        // Track loaded messages so we can delete messages that shouldn't be there
        HashSet<string> oldIDs = new HashSet<string>(contentsByUID.Keys);

        // Add new messages
        foreach (IMMessage msg in IMConversation.instance.messages) {
            string uid = "UID:" + msg.id;
            oldIDs.Remove(uid);
            AddMessageCell(msg, uid, rebuild);
        }

        emptyPanel.SetActive(IMConversation.instance.messages.Count == 0);

        // Delete all leftover cells that shouldnt be there
        foreach (string uid in oldIDs) {
            Transform existing = null, cell = null;
            if (contentsByUID.TryGetValue(uid, out existing)) {
                cell = existing.parent;
                // Destroying the wrapper also removes the message cell inside it.
                Destroy(cell.gameObject);
            }

            // The cache entry is removed even if no cell was found.
            contentsByUID.Remove(uid);
        }

        int delta = (Environment.TickCount - startTime);
        if (delta > 100) {
            Debug.Log("IMMessages updated in " + delta + " ms");
        }

        // Always scroll to bottom. Do this a bunch of time to work around
        // a bug where text is drawn in the incorrect location until the
        // first interaction.
        StartCoroutine(ScrollToBottom());
    }

    IEnumerator ScrollToBottom() {
        for (int i = 0; i < 10; i++) {
            // A normalized position of 0 is the bottom, where the newest messages are.
            contents.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 0f;
            yield return 1;
        }
    }

    void AddMessageCell(IMMessage imMessage, string uid, bool rebuild = false) {
        IMMessage msg = imMessage;

        Transform messageCell = null, cell = null;
        if (contentsByUID.TryGetValue(uid, out messageCell)) {
            cell = messageCell.parent;
        }

        // Existing cells keep their content; only the date is refreshed later by Update.
        if (rebuild || messageCell == null) {
            // Wrap messageCell in a dummy GameObject to avoid VerticalGroupLayout issues. By wrapping
            // message object in another dummy GameObject, we prevent it from overriding the width
            var go = new GameObject();
            go.SetActive(true);
            go.name = uid;
            cell = go.AddComponent<RectTransform>();
            cell.SetParent(contents, false);
            go.AddComponent<VerticalLayoutGroup>();

            // The sender decides which prefab is used, sent or received.
            GameObject prefab = msg.IsFromMe ? prefabSent : prefabReceived;
            go = Instantiate(prefab);
            go.SetActive(true);
            messageCell = go.transform;
            messageCell.SetParent(cell, false);
            messageCell.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

            // Setup content
            messageCell.Find("Panel/Username").GetComponent<Text>().text = (msg.IsFromMe) ? Player.Name : IMConversation.instance.name;
            messageCell.Find("Panel/Contents").GetComponent<Text>().text = msg.content;
            messageCell.Find("Panel/Date").GetComponent<Text>().text = msg.date.ToRelativeDateString();

            contentsByUID[uid] = messageCell;
        }
    }

    void SendIMMessage(string text) {
        (new SendIMMessage(text, IMConversation.instance.id)).Send();
    }

    // Occurs when text input is submitted
    void ProcessInput(InputField input) {
        // A null text counts as empty, and trimming makes whitespace-only input count as empty
        // too.
        string txt = (input.text == null) ? string.Empty : input.text.Trim();

        if (txt.Length > 0) {
            // Returning here skips clearing the input, so the typed text stays in the field.
            if (IMConversation.instance.blocked) {
                Zomon.Popup.ShowMessageDialog("Player blocked", string.Format("You must unblock {0} to send messages to him", IMConversation.instance.name), null);
                return;
            }

            Debug.Log(string.Format("Text: {0}", txt));
            SendIMMessage(txt);
        } else {
            Debug.Log("No text entered");
        }

        input.text = string.Empty;
    }

    public void AppendedIMMsg(IMMessage msg){
        // While hidden, nothing is drawn; the full rebuild in OnEnable picks up the message later.
        if(!GetComponent<AutoHide> ().IsVisibleInHierarchy ()){
            return;
        }

        // An incremental pass adds the new cell and drops stale ones.
        UpdateContents (false);

        // Only messages from the other player mark the conversation for reading on exit.
        if (!msg.IsFromMe) {
            markConversationAsRead = true;
            Debug.Log ("IMMessagesScreen received a new message via Push notification");
        }
    }

  public void ShowOptionsPopup() {
    Zomon.Popup.ShowIMMessageOptions(IMConversation.instance);
  }
};
