/*
 * Lists every HelpText as a cell showing its title and subtitle, with a view button that asks
 * Zomon.Instance.ShowHelpContents to open that topic. UpdateContents clears and refills the list
 * when rebuilding, then keeps the scroll view at the top for ten frames.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections;
using System;
using System.Collections.Generic;

public class HelpTopicsScreen : MonoBehaviour {
	public Transform contents;
	public GameObject prefab;
	
	Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();
	bool dirty = true;	// Init to true to ensure canvas contents built.
	public bool Dirty { get{ return dirty;} set{ dirty=value; 
			if (GetComponent<AutoHide>().IsVisibleInHierarchy())
				UpdateContents();
		}
	}
	
	void Start() {
		prefab.SetActive(false);
		Debug.Log("HelpTopicsScreen Start");
	}
	
	void OnEnable() {
		Debug.Log("HelpTopicsScreen OnEnable");
		// OnEnable rebuilds only while dirty; otherwise existing cells stay and only topics
		// without a cell are added.
		UpdateContents(dirty);
	}
	
	// If rebuild is false, only update what's needed
	public void UpdateContents(bool rebuild=true) {
		Debug.Log("HelpTopicsScreen UpdateContents");
		int startMS = System.Environment.TickCount;
		// dirty is cleared only here, so a call with rebuild=false leaves it set.
		if (rebuild) {
			for (int i = 0; i < contents.childCount; i++) {
				Destroy(contents.GetChild(i).gameObject);
			}
			contentsByUID.Clear();
			dirty = false;
		}
		
		updateHelpTopics(rebuild);
		
		if (System.Environment.TickCount-startMS > 100) {
			Debug.Log("HelpTopics updated in "+(System.Environment.TickCount-startMS)+" ms");
		}

		StartCoroutine(ScrollToTop());
	}
	
	// To ensure that the scroll shows the top of the contents, run the scroller and wait a bit
	IEnumerator ScrollToTop() {
		for (int i = 0; i < 10; i++) {
			contents.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1;
			yield return 1;
		}
	}
	
	void updateHelpTopics(bool rebuild) {
		List<HelpText> helptexts = HelpText.List;
			
		foreach (HelpText helptext in helptexts) {
			// Only update the cell when:
			// 1) rebuild == true, or
			// 2) There was no prior cell.
			Transform cell = null;
			Transform albumRoot = null;
			// Titles double as keys, so two topics with the same title share one uid and the later
			// cell replaces the earlier in contentsByUID.
			string uid = "UID:"+helptext.title;
			if (contentsByUID.TryGetValue(uid, out cell)) {
				albumRoot = cell.parent;
			}
			
			if (rebuild || cell == null) {
				GameObject go = new GameObject();
				go.SetActive(true);
				go.name = uid;
				albumRoot = go.AddComponent<RectTransform>();
				albumRoot.SetParent(contents, false);

				GameObject creature = (GameObject)Instantiate(prefab);
				creature.SetActive(true);
				cell = creature.transform;
				cell.SetParent(albumRoot, false);
				cell.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
				cell.Find("Panel/Title").GetComponent<Text>().text = helptext.title;
				cell.Find("Panel/Subtitle").GetComponent<Text>().text = helptext.subtitle;
				Button button = cell.Find("Panel/View Button").GetComponent<Button>();
				// The listener captures this topic's title and passes it on when the button is
				// clicked.
				button.onClick.AddListener(() => UserClickedViewTopic(helptext.title));
				contentsByUID[uid] = cell;
			}
		}
	}
	
	void UserClickedViewTopic(string topic) {
		Zomon.Instance.ShowHelpContents(topic);
	}
}
