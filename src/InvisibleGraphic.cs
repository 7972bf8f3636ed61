using UnityEngine.UI;

/// <summary>
/// An invisible graphic, usually used to block clicks to buttons behind it.
/// </summary>

public class InvisibleGraphic : Graphic
{
	public override void Rebuild (CanvasUpdate update) { }
}
