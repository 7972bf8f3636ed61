// Stand-in for the Unity engine's UI input field (UnityEngine.UI.InputField): keeps its text;
// nothing is drawn and no keyboard opens. The host types by activating the field, setting text
// and deactivating it, which calls onEndEdit with the text, as in Unity.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class InputField : Selectable
	{
		public class SubmitEvent : UnityEvent<string> { }

		string m_Text = "";

		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public TouchScreenKeyboardType keyboardType { get; set; }
		public bool isFocused { get; private set; }

		public string text {
			get { return m_Text; }
			set { m_Text = value ?? ""; }
		}

		public void ActivateInputField()
		{
			if (IsActive() && IsInteractable()) {
				isFocused = true;
			}
		}

		public void DeactivateInputField()
		{
			if (!isFocused) {
				return;
			}
			isFocused = false;
			if (IsInteractable()) {
				onEndEdit.Invoke(m_Text);
			}
		}

		protected override void OnDisable()
		{
			DeactivateInputField();
			base.OnDisable();
		}
	}
}
