/*
 * Fades the CanvasGroup in and out on a cycle computed from Time.time, so blinkers with equal
 * timings stay in step.
 */
using UnityEngine;

public class AutoBlink : MonoBehaviour
{
	public float timeToShow;
	public float pauseWhileVisible;
	public float timeToHide;
	public float pauseWhileInvisible;

	CanvasGroup canvasGroup;

	enum State
	{
		HIDDEN,
		SHOWING,
		SHOWN,
		HIDING,
	};

	void OnEnable()
	{
		canvasGroup = GetComponent<CanvasGroup>();
	}

	// Update is called once per frame
	void Update () {
		float cycleTime = timeToShow + pauseWhileVisible + timeToHide + pauseWhileInvisible;
		// The phases run hidden, fading in, shown, fading out; with 1 s for each phase, t = 1.5
		// falls halfway through the fade in and gives an alpha of 0.5.
		float t = Time.time % cycleTime;
		State state = State.HIDDEN;
		if (t > pauseWhileInvisible)
		{
			state = State.SHOWING;
			t -= pauseWhileInvisible;
			if (t > timeToShow)
			{
				state = State.SHOWN;
				t -= timeToShow;
				if (t > pauseWhileVisible)
				{
					state = State.HIDING;
					t -= pauseWhileVisible;
				}
			}
		}
		switch (state)
		{
		case State.HIDDEN:
			canvasGroup.alpha = 0;
			break;
		case State.SHOWING:
			canvasGroup.alpha = Mathf.Clamp01(t / timeToShow);
			break;
		case State.SHOWN:
			canvasGroup.alpha = 1.0f;
			break;
		case State.HIDING:
			canvasGroup.alpha = Mathf.Clamp01(1.0f - t / timeToHide);
			break;
		}
	}
}
