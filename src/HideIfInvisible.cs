/*
 * Every frame, disables the Image when its alpha is exactly zero and enables it otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class HideIfInvisible : MonoBehaviour 
{
	Image image;

	void Start () 
	{
		image = GetComponent<Image>();
	}
	
	void Update () 
	{
		if(image.color.a == 0)
		{
			image.enabled = false;
		}
		else
		{
			image.enabled = true;
		}
	}
}
