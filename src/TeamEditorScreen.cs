/*
 * Hosts the five TeamEditor pages in a horizontal ScrollRect and switches between editing teams
 * and choosing one. The selected page comes from the scroller's normalized position, with 0..1
 * mapped onto pages 0..4; GetCurrentTeamEditor and ChooseThisTeamButtonPressed both rely on that
 * mapping. SetMode changes the title, page dots, choose buttons and layout offset. SaveState and
 * RestoreState keep the mode, and a target boss fight is held for callers to read back.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class TeamEditorScreen : MonoBehaviour {
	public PageDots pageDots;
	public Text titleLabel;
	public ScrollRect scroller;
	public List<Button> chooseButtons;
	public Transform contents;

	private Mode mode = Mode.TEAM_EDITOR;
	private EventBossFight bossFight;
	// -----------------------------------------------------------------
	public void SetTargetBossFight(EventBossFight bossFight) {
		this.bossFight = bossFight;
	}
	// -----------------------------------------------------------------
	public EventBossFight GetTargetBossFight() {
		return this.bossFight;
	}
	// -----------------------------------------------------------------
	public void SetMode(Mode mode) {
		this.mode = mode;
		switch (mode) {
		case Mode.TEAM_CHOOSER:
			this.titleLabel.text = "CHOOSE A TEAM";
			this.pageDots.gameObject.SetActive(false);
			foreach (Button b in this.chooseButtons) {
				b.gameObject.SetActive(true);
			}
			// The chooser layout raises the scroller's parent higher than the editor layout does
			// (560 against 463).
			this.scroller.transform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 560);
			break;
		case Mode.TEAM_EDITOR:
			this.titleLabel.text = "EDIT YOUR TEAMS";
			this.pageDots.gameObject.SetActive(true);
			foreach (Button b in this.chooseButtons) {
				b.gameObject.SetActive(false);
			}
			this.scroller.transform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 463);
			break;
		}
	}
	// -----------------------------------------------------------------
	public void SaveState(Dictionary<string, object> data) {
		// Stores the enum itself. RestoreState unboxes it as an int, which the runtime allows for
		// an enum's underlying type.
		data["mode"] = this.mode;
	}
	// -----------------------------------------------------------------
	public void RestoreState(Dictionary<string, object> data) {
		if (data.ContainsKey("mode")) {
			// Only the field is restored. The title and buttons change only when SetMode is
			// called.
			this.mode = (Mode)(int)data["mode"];
		}
	}
	// -----------------------------------------------------------------
	void Update() {
		// Mirrors the scroll position onto the dots as a page value from 0 to 4.
		this.pageDots.position = this.scroller.horizontalNormalizedPosition * 4;
	}
	// -----------------------------------------------------------------
	public int SelectedTeam {
		get {
			// Example: a position of 0.6 × 4 = 2.4 rounds to page 2. The clamps cover elastic
			// overscroll beyond 0..1.
			int selectedTeam = Mathf.RoundToInt(this.scroller.horizontalNormalizedPosition * 4);
			if (selectedTeam < 0) {
				selectedTeam = 0;
			}
			if (selectedTeam > 4) {
				selectedTeam = 4;
			}
			return selectedTeam;
		}
	}
	// -----------------------------------------------------------------
	public void ChooseThisTeamButtonPressed() {
		int selectedTeam = this.SelectedTeam;
		Zomon.Instance.DungeonTeamChoosed(selectedTeam);
	}
	// -----------------------------------------------------------------
	public TeamEditor GetCurrentTeamEditor() {
		// Assumes the children of contents are in page order and each one carries a TeamEditor.
		return this.contents.GetChild(this.SelectedTeam).GetComponent<TeamEditor>();
	}
	// -----------------------------------------------------------------
	public void UpdateContents() {
		// Passing false skips inactive editors. Those refresh themselves through their own
		// OnEnable.
		TeamEditor[] editors = this.contents.GetComponentsInChildren<TeamEditor>(false);
		foreach (TeamEditor editor in editors) {
			editor.UpdateContents();
		}
	}
	// -----------------------------------------------------------------
	void OnEnable() {
		// Horizontal paging is locked while the tutorial is active.
		this.scroller.horizontal = !Tutorial.Active;
		// When the height-to-width ratio reaches this threshold, the screen moves to sibling index
		// 5, which changes its draw order among its siblings.
		if ((float)Screen.height / (float)Screen.width >= 1.7734375f) {
			this.transform.SetSiblingIndex(5);
		}
	}
	// -----------------------------------------------------------------
	public enum Mode {
		TEAM_EDITOR,
		TEAM_CHOOSER
	}
}
