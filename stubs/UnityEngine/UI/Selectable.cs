// Stand-in for the Unity engine's UI selectables (UnityEngine.UI.Selectable, Button): they keep
// their state and call their listeners; nothing is drawn. A pointer down/up through ExecuteEvents
// sets the pressed state; a click runs Button.onClick, unless the button is inactive, disabled or
// not interactable (its own flag or a CanvasGroup above it), as in Unity.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		public enum Transition
		{
			None = 0,
			ColorTint = 1,
			SpriteSwap = 2,
			Animation = 3
		}

		bool isPointerDown;
		Graphic m_TargetGraphic;

		public bool interactable { get; set; } = true;
		public Transition transition { get; set; } = Transition.ColorTint;

		public Graphic targetGraphic {
			get { return m_TargetGraphic; }
			set { m_TargetGraphic = value; }
		}

		// Unset, it is the Image on this object, as the scenes have it (one is added if missing).
		public Image image {
			get {
				if (m_TargetGraphic == null) {
					m_TargetGraphic = GetComponent<Image>();
				}
				return m_TargetGraphic as Image;
			}
			set { m_TargetGraphic = value; }
		}

		// As Unity does when a Selectable is added to an object: the Graphic already there is its
		// target graphic.
		protected override void Awake()
		{
			if (m_TargetGraphic == null) {
				Graphic[] graphics = GetComponents<Graphic>();
				if (graphics.Length > 0) {
					m_TargetGraphic = graphics[0];
				}
			}
		}

		// Its own flag and every CanvasGroup above it, up to one that ignores its parent groups.
		public virtual bool IsInteractable()
		{
			if (!interactable) {
				return false;
			}
			for (Transform t = transform; t != null; t = t.parent) {
				foreach (CanvasGroup group in t.GetComponents<CanvasGroup>()) {
					if (!group.enabled) {
						continue;
					}
					if (!group.interactable) {
						return false;
					}
					if (group.ignoreParentGroups) {
						return true;
					}
				}
			}
			return true;
		}

		protected bool IsPressed()
		{
			return IsActive() && IsInteractable() && isPointerDown;
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			isPointerDown = true;
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			isPointerDown = false;
		}

		protected override void OnDisable()
		{
			isPointerDown = false;
		}
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if (!IsActive() || !IsInteractable()) {
				return;
			}
			onClick.Invoke();
		}
	}
}
