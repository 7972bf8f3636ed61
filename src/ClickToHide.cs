/*
 * A click handler that hides the target AutoHide, falling back to the nearest one on this object
 * or a parent.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClickToHide : MonoBehaviour 
{
	public AutoHide				target;

	public void OnClick()
	{
		if(target == null)
		{
			target = GetComponentInParent<AutoHide>();
		}

		if(target != null)
		{
			target.Hide();
		}
	}

	void OnEnable()
	{
        // Moving itself, its parent and its grandparent to the first sibling slot makes them draw
        // behind their siblings in the UI.
        transform.SetAsFirstSibling();
        transform.parent.SetAsFirstSibling();
        transform.parent.parent.SetAsFirstSibling();
    }
}
