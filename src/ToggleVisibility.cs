/*
 * Shows or hides this object from the toggle state, inverted when off is true.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleVisibility : MonoBehaviour
{
	public Toggle toggle = null;
	public bool off = false;

	public void Changed()
	{
		if (!toggle.isOn) 
		{
			gameObject.SetActive(off);
		}
		else
		{
			gameObject.SetActive(!off);
		}
	}
}
