/*
 * Every frame, also in edit mode, sizes this RectTransform to factor times its parent's width and
 * height. Example: 0.5 on an 800x600 parent gives 400x300.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ResizeRect : MonoBehaviour {

	public float factor = 0.5f;

	void Update () {
		var parentRect = transform.parent.GetComponent<RectTransform>();
		var rect = GetComponent<RectTransform>();

		rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, parentRect.rect.width*factor);
		rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentRect.rect.height*factor);
	}
}
