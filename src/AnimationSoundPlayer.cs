/*
 * Passes either the set fxName or a given name to AudioPlayer.PlayFX.
 */
using UnityEngine;

public class AnimationSoundPlayer : MonoBehaviour {

	public string fxName;

	public void PlayFX()
	{
		Zomon.AudioPlayer.PlayFX(fxName);
	}

	public void PlayFXWithName(string name)
	{
		Zomon.AudioPlayer.PlayFX(name);
	}
}
