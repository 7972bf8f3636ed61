// Stand-in for the Unity engine's UI toggles (UnityEngine.UI.Toggle, ToggleGroup): they keep their
// state and call their listeners; nothing is drawn. Setting isOn to a new value lets the group turn
// the other toggles off (or keeps this one on when the group allows no switch-off) and then calls
// onValueChanged, as in Unity. A toggle with no group set joins the nearest ToggleGroup above it
// when enabled, the way the scenes wire them. A pointer click flips an interactable toggle.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable, IPointerClickHandler
	{
		public class ToggleEvent : UnityEvent<bool> { }

		bool m_IsOn;
		ToggleGroup m_Group;

		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

		public ToggleGroup group {
			get { return m_Group; }
			set {
				if (m_Group != null) {
					m_Group.UnregisterToggle(this);
				}
				m_Group = value;
				if (m_Group != null && IsActive()) {
					m_Group.RegisterToggle(this);
				}
				if (m_Group != null && m_IsOn && IsActive()) {
					m_Group.NotifyToggleOn(this);
				}
			}
		}

		public bool isOn {
			get { return m_IsOn; }
			set {
				if (m_IsOn == value) {
					return;
				}
				m_IsOn = value;
				if (m_Group != null && IsActive()) {
					if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)) {
						m_IsOn = true;
						m_Group.NotifyToggleOn(this);
					}
				}
				onValueChanged.Invoke(m_IsOn);
			}
		}

		protected override void OnEnable()
		{
			if (m_Group == null && transform.parent != null) {
				m_Group = UIHierarchy.FindInParents<ToggleGroup>(transform.parent, false);
			}
			if (m_Group != null) {
				m_Group.RegisterToggle(this);
				if (m_IsOn) {
					m_Group.NotifyToggleOn(this);
				}
			}
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			if (m_Group != null) {
				m_Group.UnregisterToggle(this);
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if (!IsActive() || !IsInteractable()) {
				return;
			}
			isOn = !isOn;
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> m_Toggles = new List<Toggle>();

		public bool allowSwitchOff { get; set; }

		public void RegisterToggle(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle)) {
				m_Toggles.Add(toggle);
			}
		}

		public void UnregisterToggle(Toggle toggle)
		{
			m_Toggles.Remove(toggle);
		}

		// Turns every other toggle of the group off (each calls its listeners).
		public void NotifyToggleOn(Toggle toggle)
		{
			foreach (Toggle other in m_Toggles.ToArray()) {
				if (other != toggle) {
					other.isOn = false;
				}
			}
		}

		public bool AnyTogglesOn()
		{
			return m_Toggles.Any(t => t.isOn);
		}

		public IEnumerable<Toggle> ActiveToggles()
		{
			return m_Toggles.Where(t => t.isOn).ToArray();
		}
	}
}
