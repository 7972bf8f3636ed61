/*
 * Builds a scrolling credits list each time the object is enabled, then moves it upward every
 * frame. OnEnable loads logo sprites from the "logos" bundle into the given images and destroys
 * any previous lines under contents. It then turns each entry of the credits array into an
 * instantiated line template. An empty string becomes a separator, "**" a title plus separator,
 * "*" a subtitle, a "|" a two-column line, three bracketed markers fixed prefabs, and anything
 * else a single-column line. Update scrolls by elapsed time times speed and restarts from zero
 * once the list has moved far enough. OnDisable clears the logo sprites and unloads unused assets.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class Credits : MonoBehaviour
{
	public RectTransform contents;
	public GameObject titleLine;
	public GameObject subtitleLine;
	public GameObject oneColumnLine;
	public GameObject twoColumnsLine;
	public GameObject separatorLine;
	public GameObject gameLogoLine;
	public GameObject logosLine;
	public GameObject logos2Line;

	[Header("Logos")]
	public List<string> logos;
	public List<Image> logoImages;

	[Tooltip("Credits scroll speed in pixels per second")]
	public float speed = 256.0f;

	private string[] credits =
	{
		"[GAMELOGO]",
		"",

		"*Executive Production",
		"Northwind Studio in collaboration with Paper Lantern Games",
		"",
		"[LOGOS]",
		"",
		"",

		"*Game Direction",
		"Alex Morgan",
		"Chris Dalton",
		"",

		"*Content Director",
		"Alex Morgan",
		"",

		"*Technical Director",
		"Sam Porter",
		"",

		"*Game Designers",
		"Alex Morgan",
		"Chris Dalton",
		"",

		"*Game Programmers",
		"Sam Porter",
		"Lee Hartley",
		"Robin Vance",
		"",

		"*Server Programmers",
		"Lee Hartley",
		"Robin Vance",
		"",

		"*Music and Sound",
		"Pat Delaney",
		"",

		"*FX",
		"Pat Delaney",
		"",

		"*Voice Actors",
		"Kim Ashford",
		"Toby Renner",
		"Max Quill",
		"Noel Brant",
		"Ivy Castor",
		"Dana Wells",
		"Lia Farrow",
		"",

		"*Finance Director",
		"Jordan Blake",
		"",

		"*Administrative Support",
		"Terry Holm",
		"",
		"",

		"In collaboration with Summit Art Works",
		"",
		
		"[LOGOS2]",
		"",
		"",

		"*CEO",
		"Casey Lund",
		"",

		"*Art Director",
		"Drew Palmer",
		"",

		"*Lead Artist",
		"Reese Carver (Inkwell)",
		"",

		"*Concept Artist",
		"Reese Carver (Inkwell)",
		"",

		"*Game Artists",
		"Quinn Harper",
		"Avery Stone Mills",
		"Rowan Ellis",
		"Jesse Noble",
		"Morgan Field",
		"Blair Fenton (inky)",
		"Skyler Ward",
		"Reagan Cole",
		"Emery Hale",
		"Finley Grant",
		"Harley Dunn",
		"",

		"*IT",
		"Parker Moss",
		"",

		"",
		"",

		"*Special Thanks",
		"Chris Dalton Senior",
		"Nora Kessler"
	};

	private float elapsedTime;

	private void AddTitle(string title)
	{
		GameObject go = (GameObject)Instantiate(titleLine);
		// Writes to the template's first Text component; inactive children count too, because true
		// is passed.
		go.GetComponentsInChildren<Text>(true)[0].text = title;
		go.SetActive(true);
		go.transform.SetParent(contents, false);

		AddPrefab(separatorLine);
	}

	private void AddSubtitle(string title)
	{
		GameObject go = (GameObject)Instantiate(subtitleLine);
		go.GetComponentsInChildren<Text>(true)[0].text = title;
		go.SetActive(true);
		go.transform.SetParent(contents, false);
	}

	private void AddSingleColumnLine(string title)
	{
		GameObject go = (GameObject)Instantiate(oneColumnLine);
		go.GetComponentsInChildren<Text>(true)[0].text = title;
		go.SetActive(true);
		go.transform.SetParent(contents, false);
	}

	private void AddTwoColumnsLine(string[] columns)
	{
		GameObject go = (GameObject)Instantiate(twoColumnsLine);
		// Only the first two parts of the split are used, so text after a second "|" is dropped.
		go.GetComponentsInChildren<Text>(true)[0].text = columns[0];
		go.GetComponentsInChildren<Text>(true)[1].text = columns[1];
		go.SetActive(true);
		go.transform.SetParent(contents, false);
	}

	private void AddPrefab(GameObject prefab)
	{
		GameObject go = (GameObject)Instantiate(prefab);
		go.SetActive(true);
		go.transform.SetParent(contents, false);
	}

	private void OnDisable()
	{
		// The loop is bounded by the shorter of the two lists, so extra entries in either are
		// ignored.
		for(int i = 0; i < logos.Count && i < logoImages.Count; ++i)
			logoImages[i].sprite = null;

		// Clearing the sprite references first leaves the logo sprites unreferenced by these
		// images before the unload runs.
		Resources.UnloadUnusedAssets();
	}

	private void OnEnable()
	{
		for(int i = 0; i < logos.Count && i < logoImages.Count; ++i)
			logoImages[i].sprite = AssetManager.GetAssetFromBundle<Sprite>("logos", logos[i]);

		// Destroy is deferred to the end of the frame, so the child count does not shrink during
		// this loop.
		for(int i = 0; i < contents.childCount; ++i)
			Destroy(contents.GetChild(i).gameObject);

		foreach(string line in credits)
		{
			if(line == string.Empty)
				AddPrefab(separatorLine);
			else if(line.StartsWith("**"))
				AddTitle(line.Substring(2));
			else if(line.StartsWith("*"))
				AddSubtitle(line.Substring(1));
			else if(line.Contains("|"))
				AddTwoColumnsLine(line.Split(new char[]{'|'}));
			else if(line == "[LOGOS]")
				AddPrefab(logosLine);
			else if(line == "[LOGOS2]")
				AddPrefab(logos2Line);
			else if(line == "[GAMELOGO]")
				AddPrefab(gameLogoLine);
			else
				AddSingleColumnLine(line);
		}

		// Each enable starts the scroll from the top.
		contents.transform.localPosition = Vector2.zero;
		elapsedTime = 0.0f;
	}

	private void Update()
	{
		elapsedTime += Time.deltaTime;

		// Once the list has moved more than 1920 plus its own height, the timer resets and the
		// list jumps back to the start.
		if(contents.anchoredPosition.y > 1920 + contents.rect.height)
			elapsedTime = 0;

		contents.anchoredPosition = new Vector2(0, elapsedTime * speed);
	}

	public void OnTouch()
	{
		Zomon.Instance.Back();
	}
}
