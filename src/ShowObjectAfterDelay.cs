/*
 * Hides target whenever this object is enabled or disabled. It shows target once elapsed time
 * crosses delay, and plays playFX once it crosses delay + extraSoundDelay. Each check compares the
 * previous and current time against the threshold, so each action fires once per enable.
 */
using UnityEngine;

public class ShowObjectAfterDelay : MonoBehaviour {

	public GameObject target;
	public float delay = 0.5f;
	
	public float extraSoundDelay = 0;

	public string playFX;

	float elapsedTime;

	void OnEnable()
	{
		target.SetActive(false);
		elapsedTime = 0;
	}

	void OnDisable()
	{
		target.SetActive(false);
	}

	void Update()
	{
		float previousTime = elapsedTime;
		elapsedTime += Time.deltaTime;

		if(previousTime < delay && elapsedTime >= delay)
		{
			target.SetActive(true);
		}

		if(!string.IsNullOrEmpty(playFX))
		{
			if(previousTime < delay + extraSoundDelay && elapsedTime >= delay + extraSoundDelay)
			{
				Zomon.AudioPlayer.PlayFX(playFX);
			}
		}
	}
}
