/*
 * Copies targetFrameRate to Application.targetFrameRate once at Start, also in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FramerateLimiter : MonoBehaviour 
{
	public int targetFrameRate = 60;

	void Start () 
	{
		Application.targetFrameRate = targetFrameRate;
	}
}
