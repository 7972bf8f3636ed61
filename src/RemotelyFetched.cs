using UnityEngine;

public class RemotelyFetched : MonoBehaviour {

	// We need to keep track whether we already saw the popup or not (since
	// we haven't (yet, we will be) have been loading the image when we see the popup).
	[HideInInspector]
	public bool loadShown = false;

	// The name of the Loading object to be hidden when we set the image.
	public string loadingPopupObjectName = "Loading";
	public string loadingText = "Loading...";

}
