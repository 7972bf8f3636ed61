using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// Gacha and shop: the full-inventory dialog's tier buttons call the popup's left and right
		// buttons, as the scene wires them (a sold-out tier is not interactable).
		static partial void BuildShop(Zomon zomon)
		{
			UnityEngine.Transform buttons = zomon.popup.frame.Find("InventoryFull/Layout/Buttons");
			buttons.Find("1").gameObject.AddComponent<Button>().onClick.AddListener(zomon.popup.LeftButtonPressed);
			buttons.Find("2").gameObject.AddComponent<Button>().onClick.AddListener(zomon.popup.RightButtonPressed);
			// The gacha viewer's fade: black (the viewer destroyed) at 0.3 s of its 0.5 s, the prize sliding in after.
			zomon.gachaScreen.fadeToBlackTime = 0.3f;
			// The viewer the gacha shows and hides is the figure viewer's, the scene's one overlay.
			UnityEngine.Object.Destroy(zomon.gachaScreen.viewerOverlay);
			zomon.gachaScreen.viewerOverlay = zomon.figureViewerOverlay.gameObject;
		}
	}
}
