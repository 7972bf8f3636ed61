/*
 * Shows the help entries of the topic named by topicSelected as a scrollable list of title and
 * body cells. UpdateContents clears the list when rebuilding, fills it from HelpText.List and then
 * starts ScrollToTop so the view opens at its top.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class HelpContentsScreen : MonoBehaviour {
	public Transform contents;
	public GameObject prefab;
	public GameObject topicTitle;
	public string topicSelected = "Game Basics";
	
	Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();
	/// <summary>
	/// A pending flag forces the next UpdateContents to rebuild; setting Dirty rebuilds at once
	/// only while AutoHide reports the screen visible.
	/// </summary>
	bool dirty = true;	// Init to true to ensure canvas contents built.
	public bool Dirty { get{ return dirty;} set{ dirty=value; 
			if (GetComponent<AutoHide>().IsVisibleInHierarchy())
				UpdateContents();
		}
	}
	
	void Start() {
		prefab.SetActive(false);
		Debug.Log("HelpContentsScreen Start");
	}
	
	void OnEnable() {
		Debug.Log("HelpContentsScreen OnEnable");
		UpdateContents();
	}
	
	// If rebuild is false, only update what's needed
	public void UpdateContents(bool rebuild=true) {
		Debug.Log("HelpContentsScreen UpdateContents");
		if (dirty) {
			rebuild = true;
			dirty = false;
		}
		int startMS = System.Environment.TickCount;
		if (rebuild) {
			for (int i = 0; i < contents.childCount; i++) {
				Destroy(contents.GetChild(i).gameObject);
			}
			contentsByUID.Clear();
		}

		updateHelpContents(rebuild);

		if (System.Environment.TickCount-startMS > 100) {
			Debug.Log("HelpContents updated in "+(System.Environment.TickCount-startMS)+" ms");
		}

		// Each call starts a new ScrollToTop coroutine.
		StartCoroutine(ScrollToTop());
	}

	// To ensure that the scroll shows the top of the contents, run the scroller and wait a bit
	IEnumerator ScrollToTop() {
		// Sets the position to the top once per frame for ten frames, so it still holds after
		// layout has resized the contents.
		for (int i = 0; i < 10; i++) {
			contents.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1;
			yield return 1;
		}
	}
	
	void updateHelpContents(bool rebuild) {
		List<HelpText> helptexts = HelpText.List;
			
		foreach (HelpText helptext in helptexts) {
			// Every HelpText whose title equals topicSelected is shown; its contents array holds
			// alternating title and body strings, so it needs an even length.
			if (helptext.title.Equals(topicSelected)) {
				topicTitle.GetComponent<Text>().text = topicSelected;
				for (int ii=0; ii<helptext.contents.Length; ii+=2) {
					string name = helptext.contents[ii];
					string contentsString = helptext.contents[ii+1];
					// Only update the cell when:
					// 1) rebuild == true, or
					// 2) There was no prior cell.
					Transform cell = null;
					Transform itemContent = null;
					// Entry titles are the keys, so a repeated title overwrites the earlier map
					// entry.
					string uid = "UID:"+name;
					if (contentsByUID.TryGetValue(uid, out cell)) {
						itemContent = cell.parent;
					}

					if (rebuild || cell == null) {
						GameObject go = new GameObject();
						go.SetActive(true);
						go.name = uid;
						itemContent = go.AddComponent<RectTransform>();
						itemContent.SetParent(contents, false);
						var vlg = go.AddComponent<VerticalLayoutGroup>();

						GameObject creature = (GameObject)Instantiate(prefab);
						creature.SetActive(true);
						cell = creature.transform;
						cell.SetParent(itemContent, false);
						cell.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
						cell.Find("Panel/Title").GetComponent<Text>().text = name;
						cell.Find("Panel/Contents").GetComponent<Text>().text = contentsString;
						contentsByUID[uid] = cell;
					}
				}
			}
		}
	}
	
	void UserTappedItem(Gift gift) {
		Zomon.Instance.GiftChoosed(gift);
	}
	
	public void UserTappedClaimAll() {
		Zomon.Instance.GiftsClaimAll();
	}
}
