/*
 * Applies sortMode to this object's Camera each frame, also in edit mode, caching the lookup.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetSortOrder : MonoBehaviour {

	public TransparencySortMode sortMode;

	Camera c;

	void Update()
	{
		if(c == null)
			c = GetComponent<Camera>();

		if(c != null)
			c.transparencySortMode = sortMode;
	}
}
