using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class TeamViewScreen : MonoBehaviour {

	public Transform figureContainer;

	public float figureDistance = 1.65f;
	public float dragSpeed = 0.0045f;
	public float dragLimit = 0.5f;
	public float minMoveDistance = 0.05f;
	public float selectPageTime = 0.25f;
	public float rotationAngle = 90f;
	public float rotationDepth = 1f;
	public float pauseUntilAutoMove = 2f;

	[HideInInspector] public int selectedTeamIndex = 0;

	/// <summary>
	/// Holds one entry per team member found in the inventory, in team order. Each entry stays null
	/// until its model has loaded.
	/// </summary>
	private List<Transform> figures = new List<Transform>();
	private float timeUntilAutoMove = 0f;
	private int autoMoveDirection = 1;
	private int nextAutoPage = 0;

	private bool dragging = false;
	private Vector3 dragFrom;
	private Vector3 dragBasePos;
	private Vector3 dragBaseAngles;
	private float dragCurrentSpeed;
	private float dragDistance;
	private float lastDragPosition;

	private bool animatingAfterDrag = false;
	private Vector3 startPosition;
	private Vector3 desiredPosition;
	private float elapsedAfterDrag = 0f;
	// -----------------------------------------------------------------
	public void LoadFigures() {
		// Leaves the current figures in place when there is no team at the selected index.
		if (Player.Teams == null || Player.Teams.Length <= this.selectedTeamIndex || Player.Teams[this.selectedTeamIndex] == null) {
			return;
		}
		// Destroy is deferred to the end of the frame, so childCount and the indices stay stable
		// during this loop.
		for (int i = 0; i < this.figureContainer.childCount; i++) {
			GameObject.Destroy(this.figureContainer.GetChild(i).gameObject);
		}
		this.figures.Clear();
		// Starts the container two pages to the right of page 0. FigureLoaded checks for this
		// exact value.
		this.figureContainer.localPosition = new Vector3(2 * this.figureDistance, this.figureContainer.localPosition.y, this.figureContainer.localPosition.z);

		int i2 = 0;
		foreach (long member in Player.Teams[this.selectedTeamIndex].members) {
			CreatureInstance instance;
			if (Player.Inventory.TryGetValue(member, out instance)) {
				this.figures.Add(null);
				// Only members found in the inventory get a slot, so indices stay contiguous even
				// when some ids are missing.
				int figureIndex = i2++;
				Zomon.FigureManager.LoadFigure(instance.Creature.model, instance.Creature.bundle, instance.evolution, (figure) => {
					Zomon.Instance.TeamViewFigureLoaded(figure, figureIndex);
				});
			}
		}
	}
	// -----------------------------------------------------------------
	public void FigureLoaded(GameObject figure, int figureIndex) {
		GameObject instance = GameObject.Instantiate<GameObject>(figure);
		instance.transform.SetParent(this.figureContainer, false);
		// Places figure n at n × figureDistance inside the container, matching the container
		// offset for page n.
		instance.transform.localPosition += new Vector3(this.figureDistance * figureIndex, 0f, 0f);
		this.figures[figureIndex] = instance.transform;
		this.AdjustPositions();
		if (this.figureContainer.localPosition.x == 2 * this.figureDistance) {
			// While the container is still at its starting offset, the idle timer is set to half a
			// second short of the pause, so the first automatic move comes soon after all figures
			// have loaded.
			this.timeUntilAutoMove = this.pauseUntilAutoMove - 0.5f;
		}
	}
	// -----------------------------------------------------------------
	void FixedUpdate() {
		if (this.dragging) {
			this.UpdateDraggingSpeed();
			// Any drag resets the idle timer, so auto-move waits a full pause after the user lets
			// go.
			this.timeUntilAutoMove = 0f;
		}
		if (!this.figures.Contains(null) && !Zomon.Popup.IsVisible()) {
			this.timeUntilAutoMove += Time.fixedDeltaTime;
			if (this.timeUntilAutoMove > this.pauseUntilAutoMove) {
				// Finds the current page from the position. For example, x = -3.3 with a distance
				// of 1.65 is page 2. The target is then clamped to a valid page.
				int selectedTeam = (int)Mathf.Round(-this.figureContainer.localPosition.x / this.figureDistance);
				this.nextAutoPage = selectedTeam + this.autoMoveDirection;
				if (this.nextAutoPage >= this.figures.Count) {
					this.nextAutoPage = this.figures.Count - 1;
				}
				if (this.nextAutoPage < 0) {
					this.nextAutoPage = 0;
				}
				// Reaching the first or last page reverses direction. For example, with 3 figures,
				// moving from page 1 to page 2 flips the direction to -1. With one figure the
				// target stays 0.
				if (this.nextAutoPage == 0 || this.nextAutoPage == this.figures.Count - 1) {
					this.autoMoveDirection = -this.autoMoveDirection;
				}
				this.desiredPosition = new Vector3(-this.figureDistance * this.nextAutoPage, 0f, 0f);
				this.startPosition = this.figureContainer.localPosition;
				this.elapsedAfterDrag = 0f;
				this.animatingAfterDrag = true;
				this.timeUntilAutoMove = 0f;
			}
		}
	}
	// -----------------------------------------------------------------
	void Update() {
		if (this.animatingAfterDrag) {
			this.UpdateAfterDragAnimation();
		}
	}
	// -----------------------------------------------------------------
	private float DragCurve(float t) {
		// Compresses an overshoot t toward dragLimit: the result is t / (1 + t / dragLimit).
		// Example: dragLimit 0.5 and t 0.5 give 0.25.
		t = t / this.dragLimit;
		t = 1f - 1f / (1f + t);
		t = t * this.dragLimit;
		return t;
	}
	// -----------------------------------------------------------------
	public void OnBeginDrag(BaseEventData point) {
		if (this.figures.Contains(null)) {
			return;
		}
		// Assumes the event is a pointer event. Dragging is ignored until every figure has loaded.
		this.dragFrom = (point as PointerEventData).position;
		this.dragBasePos = this.figureContainer.localPosition;
		this.dragCurrentSpeed = 0f;
		this.dragDistance = 0f;
		this.lastDragPosition = this.figureContainer.localPosition.x;
		this.animatingAfterDrag = false;
		this.dragging = true;
	}
	// -----------------------------------------------------------------
	public void OnDrag(BaseEventData point) {
		if (this.dragging) {
			// Converts pixels to local units. For example, 200 px × 0.0045 = 0.9, a little over
			// half a page at 1.65.
			float dx = (point as PointerEventData).position.x - this.dragFrom.x;
			float maxDistance = -this.figureDistance * (this.figures.Count - 1);
			this.figureContainer.localPosition = this.dragBasePos + new Vector3(dx * this.dragSpeed, 0f, 0f);
			// Overshoot before page 0 or after the last page is passed through DragCurve. These
			// assignments also reset y and z to zero.
			if (this.figureContainer.localPosition.x > 0f) {
				this.figureContainer.localPosition = new Vector3(this.DragCurve(this.figureContainer.localPosition.x), 0f, 0f);
			}
			if (this.figureContainer.localPosition.x < maxDistance) {
				this.figureContainer.localPosition = new Vector3(maxDistance - this.DragCurve(maxDistance - this.figureContainer.localPosition.x), 0f, 0f);
			}
			// lastDragPosition advances only in UpdateDraggingSpeed, once per fixed step, so this
			// sum can count movement since that step more than once across several drag events.
			this.dragDistance += Mathf.Abs(this.figureContainer.localPosition.x - this.lastDragPosition);
			this.AdjustPositions();
		}
	}
	// -----------------------------------------------------------------
	public void AdjustPositions() {
		// Unity's overloaded == catches a destroyed component, for example when a figure load
		// finishes after the screen is gone.
		if(this == null){return;}
		// A fractional page index for whatever sits at the centre.
		float figureIndex = -this.figureContainer.localPosition.x / this.figureDistance;
		for (int n = 0; n < this.figures.Count; n++) {
			if(this.figures[n] == null){continue;}
			if(this.figures[n].transform == null){return;}
			// The centre figure gets z = 0 and figures one page or more away get rotationDepth.
			// The yaw is 180 ± rotationAngle × the signed offset. For example, an offset of 0.5
			// with 90 gives 225.
			float distanceToCenter = Mathf.Clamp01(Mathf.Abs(figureIndex - n));
			Vector3 pos = this.figures[n].transform.localPosition;
			pos.z = distanceToCenter * this.rotationDepth;
			this.figures[n].transform.localPosition = pos;
			distanceToCenter = Mathf.Clamp(figureIndex - n, -1f, 1f);
			this.figures[n].transform.localEulerAngles = new Vector3(0f, 180f + this.rotationAngle * distanceToCenter, 0f);
		}
	}
	// -----------------------------------------------------------------
	public void OnEndDrag(BaseEventData point) {
		if (this.dragging) {
			// Snaps to the nearest page. If that is the page the drag started on, but the drag
			// moved past minMoveDistance and still had speed, it steps one page in the direction
			// of motion. Negative speed means the container moved left, so it advances.
			int nextPage = (int)Mathf.Round(-this.figureContainer.localPosition.x / this.figureDistance);
			int previousPage = (int)Mathf.Round(-this.dragBasePos.x / this.figureDistance);
			if (previousPage == nextPage && this.dragDistance > this.minMoveDistance && this.dragCurrentSpeed != 0) {
				nextPage += this.dragCurrentSpeed < 0 ? 1 : -1;
			}
			if (nextPage < 0) {
				nextPage = 0;
			}
			if (nextPage >= this.figures.Count) {
				nextPage = this.figures.Count - 1;
			}
			this.desiredPosition = new Vector3(-this.figureDistance * nextPage, 0f, 0f);
			this.startPosition = this.figureContainer.localPosition;
			this.elapsedAfterDrag = 0f;
			this.animatingAfterDrag = true;
			this.dragging = false;
		}
	}
	// -----------------------------------------------------------------
	private void UpdateDraggingSpeed() {
		if (this.dragging) {
			// Speed is an even blend of the previous speed and this step's movement. Values under
			// 0.001 count as stopped, so a slow release does not flick to another page.
			this.dragCurrentSpeed = this.dragCurrentSpeed * 0.5f + (this.figureContainer.localPosition.x - this.lastDragPosition) * 0.5f;
			this.lastDragPosition = this.figureContainer.localPosition.x;
			if (Mathf.Abs(this.dragCurrentSpeed) < 0.001f) {
				this.dragCurrentSpeed = 0f;
			}
		}
	}
	// -----------------------------------------------------------------
	private void UpdateAfterDragAnimation() {
		if (this.animatingAfterDrag) {
			this.elapsedAfterDrag += Time.deltaTime;
			// Quadratic ease-out over selectPageTime. At half the time it covers 75% of the
			// distance, and it stops once t reaches exactly 1.
			float t = Mathf.Clamp01(this.elapsedAfterDrag / this.selectPageTime);
			t = 1f - Mathf.Pow(1f - t, 2);
			this.figureContainer.localPosition = Vector3.Lerp(this.startPosition, this.desiredPosition, t);
			if (t == 1f) {
				this.animatingAfterDrag = false;
			}
			this.AdjustPositions();
		}
	}
}
