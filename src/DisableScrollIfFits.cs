/*
 * Every frame, turns off vertical scrolling on the ScrollRect when the view is taller than its
 * content and snaps the content back to y 0. Otherwise it turns vertical scrolling back on.
 */
using UnityEngine;
using UnityEngine.UI;

public class DisableScrollIfFits : MonoBehaviour 
{
	ScrollRect			scrollRect;
	RectTransform		rectTransform;

	void Start()
	{
		scrollRect = GetComponent<ScrollRect>();
		rectTransform = GetComponent<RectTransform>();
	}

	void Update()
	{
		RectTransform scrollContent = scrollRect.content;
		if(rectTransform.rect.height > scrollContent.rect.height)
		{
			scrollRect.vertical = false;
			scrollContent.anchoredPosition = new Vector2(scrollContent.anchoredPosition.x, 0);
		}
		else
		{
			scrollRect.vertical = true;
		}
	}
}
