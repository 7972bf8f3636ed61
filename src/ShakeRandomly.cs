/*
 * While the animator state runs, waits a random minWait..maxWait time, then either starts a shake
 * with a random sound or, once the shakes are used up, sets Finished.
 */
using UnityEngine;

public class ShakeRandomly : StateMachineBehaviour {

	[Tooltip("Minimum time until next shake in seconds")]
	public float minWait = 0.25f;

	[Tooltip("Minimum time until next shake in seconds")]
	public float maxWait = 1f;

	[Tooltip("Minimum number of shakes")]
	public int minShakes = 2;
	
	[Tooltip("Maximum number of shakes")]
	public int maxShakes = 5;
	
	float timeUntilShake = 0;
	/// <summary>
	/// -2 means no count has been chosen yet. The count survives re-entering the state until it
	/// runs out, then resets to -2.
	/// </summary>
	int shakeCount = -2;

	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if(shakeCount == -2)
			shakeCount = Random.Range(minShakes, maxShakes+1);

		timeUntilShake = Random.Range(minWait, maxWait);
	}

	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		timeUntilShake -= Time.deltaTime;
		if(timeUntilShake < 0)
		{
			// MaxValue stops further triggers until the state is entered again.
			timeUntilShake = float.MaxValue;
			// The post-decrement means a count of 2 gives two shakes, and the third trigger sets
			// Finished. Random.Range(1,5) picks sounds 1 to 4.
			if(shakeCount-- > 0)
			{
				animator.SetBool("Shake", true);
				
				Zomon.AudioPlayer.PlayFX(
					"Ball_Shake_"+Random.Range(1,5)
				);
			}
			else
			{
				shakeCount = -2;
				animator.SetBool("Finished", true);
			}
		}
	}

	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		animator.SetBool("Shake", false);
	}
}
