/*
 * Keeps a label's Text color in step with the interactable flag of the nearest Button on itself or
 * a parent, also while in edit mode.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class ButtonLabel : MonoBehaviour 
{
	private Button 				m_Button;
	private Text 				m_Text;

	public Color 				defaultColor = Color.white;
	public Color				disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

	public Button Button
	{
		get
		{
			if(m_Button == null)
			{
				m_Button = GetComponentInParent<Button>();
			}
			return m_Button;
		}
	}

	public Text Text
	{
		get
		{
			if(m_Text == null)
			{
				m_Text = GetComponent<Text>();
			}
			return m_Text;
		}
	}

	/// <summary>
	/// This starts as true, so a label whose button starts interactable keeps its own color until
	/// the first change. Only changes are written.
	/// </summary>
	bool wasInteractable = true;
	void Update()
	{
		if(wasInteractable != Button.interactable)
		{
			if(Button.interactable)
				Text.color = defaultColor;
			else
				Text.color = disabledColor;

			wasInteractable = Button.interactable;
		}
	}
}
