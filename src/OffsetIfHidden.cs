/*
 * While ifHidden is inactive, adds offset to the local position every LateUpdate, so the shift
 * grows each frame.
 */
using UnityEngine;

public class OffsetIfHidden : MonoBehaviour {

	public GameObject ifHidden;
	public Vector3 offset;

	void LateUpdate()
	{
		if(ifHidden!=null && !ifHidden.activeSelf)
			transform.localPosition += offset;
	}
}
