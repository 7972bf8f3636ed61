using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// The tutorial's hand points at the Zomons menu of the scene (not one of its own), whose
		// bottom buttons open the team editor, the enhance, engrave and charm rooms.
		static partial void BuildTutorial(Zomon zomon)
		{
			Object.Destroy(zomon.tutorial.zomonsMenu.gameObject);
			zomon.tutorial.zomonsMenu = zomon.zomonsMenuOverlay.transform;
			zomon.tutorial.zomonsMenu.Find("Bottom/Team").gameObject.AddComponent<Button>().onClick.AddListener(zomon.ShowTeamEditor);
			zomon.tutorial.zomonsMenu.Find("Bottom/Enhance").gameObject.AddComponent<Button>().onClick.AddListener(zomon.ShowEnhance);
			zomon.tutorial.zomonsMenu.Find("Bottom/Engrave").gameObject.AddComponent<Button>().onClick.AddListener(zomon.ShowEngrave);
			zomon.tutorial.zomonsMenu.Find("Bottom/Charm").gameObject.AddComponent<Button>().onClick.AddListener(zomon.ShowCharm);
			// The tutorial's canvas is the scene's foreground canvas, beside the map overlay under the name the tutorial looks up.
			Object.Destroy(zomon.tutorial.mainCanvas.gameObject);
			zomon.tutorial.mainCanvas = zomon.foreground.GetComponent<RectTransform>();
			zomon.mapOverlay.name = "Map Overlay";
			// The message label sits inside its frame.
			zomon.tutorial.messageLabel.transform.SetParent(zomon.tutorial.messageFrame, false);
		}
	}
}
