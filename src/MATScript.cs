using UnityEngine;


public class MATScript : MonoBehaviour {
	
	void Awake (){
		
		MATSDK.MATBinding.Init("YOUR_ADVERTISER_ID", "YOUR_CONVERSION_KEY"); 
		
		// added support for existing user tracking 
		string appVersion = PlayerPrefs.GetString("BundleVersion");
		if (!string.IsNullOrEmpty(appVersion) == true) {
			MATSDK.MATBinding.SetExistingUser(true);
		}
		
		// Measure the session
		MATSDK.MATBinding.MeasureSession();	
	}
	
	// Measure a new session when the app resumes
	void OnApplicationPause (bool pauseStatus) { 
		if (pauseStatus == false) {
			MATSDK.MATBinding.MeasureSession();	
		}
	}
}
