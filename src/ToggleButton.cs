using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

//To make a toggle button:
//	-setup Toggle button animations in Unity
//	-add current state to anymode transistion
//	-add this component to the game object
//	-attach the component to the button component (button.onClick.AddListener)


public class ToggleButton : MonoBehaviour
{
	public bool on
	{
		get { return GetComponent<Animator>().GetBool("isOn"); }		
		set 
		{ 
			Animator animator = GetComponent<Animator>();
			if( animator.GetBool("isOn") != value )
				animator.SetBool("isOn",value);		
			animator.enabled = true;
		}		
	}
	
	void Start ()
	{
		Button myButton = GetComponent<Button>();
		myButton.onClick.AddListener(toggle);
	}

	private void toggle()
	{
		Animator animator = GetComponent<Animator>();
		animator.enabled = true;
		bool currentOn = animator.GetBool("isOn");
		animator.SetBool("isOn",!currentOn);
		Debug.Log("Button tapped, switching from " + (currentOn?"ON":"OFF") + " to " + (!currentOn?"ON":"OFF"));
	}
}
