/*
 * Keeps one Image dot per page, spaced dotDistance apart and centred horizontally. Each dot is
 * scaled and tinted by how near its index is to the fractional position. All work is skipped
 * unless pageCount or position changed since the last frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class PageDots : MonoBehaviour {

	[Tooltip("Number of pages, 1 or less disables the dots")]
	public int pageCount;

	[Tooltip("Current active page, allows decimal to represent scrolling")]
	public float position;

	[Tooltip("Set this to the active page dot image")]
	public Sprite dotSprite;

	[Tooltip("Scale of a disabled page (active is 1.0)")]
	public float disabledScale = 0.65f;

	[Tooltip("Color of a disabled page")]
	public Color disabledColor = new Color(0.5f,0.5f,0.5f);

	[Tooltip("Distance between dots")]
	public float dotDistance = 64;

	int lastPageCount = -1;
	float lastPosition = -1;

	void Update ()
	{
		if(lastPageCount == pageCount && lastPosition == position)
			return;

		lastPageCount = pageCount;
		lastPosition = position;

		// Any mismatch destroys every child and rebuilds them all. Children are detached first
		// because Destroy only takes effect at the end of the frame.
		if(transform.childCount != pageCount)
		{
			for(var i=transform.childCount-1; i>=0; i--)
			{
				Transform oldDot = transform.GetChild(i);
				oldDot.SetParent(null, false);
				Destroy(oldDot.gameObject);
			}

			// One page or fewer leaves no dots, so the loop below does nothing.
			if(pageCount <= 1)
				return;

			// Example: 3 pages at 64 apart are placed at x -64, 0 and 64.
			float x = -(pageCount-1) * dotDistance/2;
			for(var i=0; i<pageCount; i++)
			{
				var obj = new GameObject();
				obj.name = "Page "+(i+1);

				obj.AddComponent<Image>().sprite = dotSprite;
				obj.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dotSprite.rect.width);
				obj.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, dotSprite.rect.height);

				obj.transform.localPosition = new Vector3(x,0,0);
				obj.transform.SetParent(transform, false);

				x += dotDistance;
			}
		}

		for(var i=0; i<transform.childCount; i++)
		{
			// Example: position 1.25 gives dot 1 a factor of 0.75 and dot 2 a factor of 0.25; all
			// other dots get 0.
			float pageFactor = 1 - Mathf.Clamp01(Mathf.Abs(position-i));
			
			Transform dot = transform.GetChild(i);

			dot.localScale = Vector3.Lerp(new Vector3(disabledScale,disabledScale,disabledScale), Vector3.one, pageFactor);
			
			dot.GetComponent<Image>().color = Color.Lerp(disabledColor, Color.white, pageFactor);
		}
	}
}
