/*
 * Shows one cell for each conversation in IMConversation.list under `contents`, and caches each
 * cell in contentsByUID under "UID:" plus the conversation id. UpdateContents rebuilds every cell
 * when asked or when the dirty flag is set; otherwise it only adds cells for ids that have no
 * cached cell. Update runs once a second: it refreshes the relative time and unread icon on cached
 * cells and toggles the refresh button. Setting Dirty redraws at once if the screen is visible.
 * Clearing LoadedData marks the list dirty, and clicking a cell sends GetIMMessages for that
 * conversation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class IMConversationsScreen : MonoBehaviour {
  public Transform contents;
  public GameObject prefab;
  public GameObject emptyPanel;
  public Button refreshButton;
  /// <summary>
  /// The empty panel only shows when this is true, so an empty list before any data arrives does
  /// not show the empty message.
  /// </summary>
  bool loadedData;
  public bool LoadedData {
    get {
      return this.loadedData;
    }
    set {
      this.loadedData = value;
      // Clearing the flag forces the next UpdateContents to do a full rebuild.
      if (! value) {
        dirty = true;
      }
    }
  }

  /// <summary>
  /// Holds the instantiated prefab, not its wrapper; the wrapper is reached through its parent.
  /// </summary>
  Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();
  bool dirty = true;
  float updateInterval = 1f;
  float elapsed;
  public bool Dirty {
    get {
      return this.dirty;
    }
    set {
      this.dirty = value;
      // When hidden, the dirty flag stays set, and OnEnable's UpdateContents turns it into a full
      // rebuild.
      if (this.GetComponent<AutoHide>().IsVisibleInHierarchy()) {
        UpdateContents();
      }
    }
  }

  void Start() {
    prefab.SetActive(false);
    refreshButton.onClick.AddListener(() => Zomon.Popup.ShowIMRefreshPopup());
  }

  void OnEnable() {
    elapsed = 0f;
    // Passing false only adds missing cells, unless dirty forces a rebuild.
    UpdateContents(false);
    refreshButton.gameObject.SetActive(false);
  }

  void OnApplicationPause (bool pauseStatus) {
    if (! pauseStatus) {
      // Marks the list dirty before requesting fresh conversations.
      LoadedData = false;
      Debug.Log("IMConversationsScreen reloading conversations because application reactivated");
      (new GetIMConversations()).Send();
    }
  }

  // every seconds, update last time text
  void Update () {
    elapsed += Time.deltaTime;
    if (elapsed > updateInterval) {
      // Subtracting keeps the overshoot, e.g. 1.03 becomes 0.03, so ticks stay about one second
      // apart.
      elapsed -= updateInterval;
      refreshButton.gameObject.SetActive(!Player.IsSettingActive(Settings.Remote.SETTING_NOTIFICATION_INSTANT_MESSAGES));
      foreach (IMConversation conv in IMConversation.list) {
        string uid = "UID:" + conv.id;
        Transform existing = null ;
                // Only conversations that already have a cell are touched; new ones wait for
                // UpdateContents.
                if (contentsByUID.TryGetValue(uid, out existing)) {
                    existing.Find("Panel/Subtitle").GetComponent<Text>().text = conv.updatedAt.ToRelativeDateString();
                    existing.Find("Panel/Alert Icon").gameObject.SetActive(conv.unread);
                }
            }
        }
    }

    public void UpdateContents(bool rebuild = true) {
        // A pending dirty flag overrides the argument and is consumed here.
        if (dirty) {
            rebuild = true;
            dirty = false;
        }

        int startTime = Environment.TickCount;

        if (rebuild) {
            // Delete all existing messages
            for (int i = 0; i < contents.childCount; i++) {
                // Destroy is deferred until the end of the frame, so childCount does not shrink
                // during the loop and every child is visited.
                Destroy(contents.GetChild(i).gameObject);
            }

            // Delete all cached messages
            contentsByUID.Clear();
        }

        // Add new messages
        List<IMConversation> list = IMConversation.list;
        foreach (IMConversation conv in list) {

            Transform messagesByPlayer = null;
            Transform cell = null;
            string uid = "UID:" + conv.id;
            if (contentsByUID.TryGetValue(uid, out messagesByPlayer)) {
                cell = messagesByPlayer.parent;
            }

            // Without a rebuild, existing cells are left as they are; only Update later refreshes
            // their subtitle and alert icon.
            if (rebuild || messagesByPlayer == null) {
                // Wrap messageCell in a dummy GameObject to avoid VerticalGroupLayout issues. By wrapping
                // conv object in another dummy GameObject, we prevent it from overriding the width
                var go = new GameObject();
                go.SetActive(true);
                go.name = uid;
                cell = go.AddComponent<RectTransform>();
                cell.SetParent(contents, false);

                go = Instantiate(prefab);
                go.SetActive(true);
                messagesByPlayer = go.transform;
                messagesByPlayer.SetParent(cell, false);
                messagesByPlayer.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

                // Setup content
                messagesByPlayer.Find("Panel/Title").GetComponent<Text>().text = conv.name;
                messagesByPlayer.Find("Panel/Subtitle").GetComponent<Text>().text = conv.updatedAt.ToRelativeDateString();
                messagesByPlayer.Find("Panel/Alert Icon").gameObject.SetActive(conv.unread);

                Button btn = messagesByPlayer.Find("Panel/View Button").GetComponent<Button>();
                // The closure captures this iteration's conv, so each button requests its own
                // conversation.
                btn.onClick.AddListener(() => UserClickedConversation(conv));

                contentsByUID[uid] = messagesByPlayer;
            }
        }

        // Shown only once data has loaded and the list is really empty.
        emptyPanel.SetActive(LoadedData && list.Count == 0);

        int delta = (Environment.TickCount - startTime);
        if (delta > 100) {
            Debug.Log("IMConversations updated in " + delta + " ms");
        }

        // Always scroll to top. Do this a bunch of time to work around
        // a bug where text is drawn in the incorrect location until the
        // first interaction.
        StartCoroutine(ScrollToTop());
    }

    IEnumerator ScrollToTop() {
        for (int i = 0; i < 10; i++) {
            // A normalized position of 1 is the top of the scroll view.
            contents.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1f;
            yield return 1;
        }
    }

    void UserClickedConversation(IMConversation conversation) {
        (new GetIMMessages(conversation.id)).Send();
    }
}
