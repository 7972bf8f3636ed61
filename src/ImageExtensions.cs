using UnityEngine;
using UnityEngine.UI;

public static class ImageExtensions
{
	/// <summary>
	/// Like SetNativeSize, with the sprite's size multiplied by scale.
	/// </summary>
	public static void SetNativeSizeScaled(this Image image, float scale)
	{
		image.GetComponent<RectTransform>().sizeDelta = new Vector2(image.preferredWidth * scale, image.preferredHeight * scale);
	}
}
