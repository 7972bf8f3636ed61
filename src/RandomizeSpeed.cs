/*
 * On entering the animator state, sets the animator speed to a random value in [minSpeed,
 * maxSpeed]. On exit it restores the speed it saved on entry.
 */
using UnityEngine;

public class RandomizeSpeed : StateMachineBehaviour {

	[Tooltip("Minimum speed")]
	public float minSpeed = 0.25f;

	[Tooltip("Maximum speed")]
	public float maxSpeed = 2;

	float previousSpeed = 0;

	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		previousSpeed = animator.speed;
		animator.speed = Random.Range(minSpeed, maxSpeed);
	}

	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		animator.speed = previousSpeed;
	}

}
