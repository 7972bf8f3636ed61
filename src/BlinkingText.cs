/*
 * Cycles a Text's color through four phases of seconds each: hold color1, fade to color2, hold
 * color2, then fade back.
 */
using UnityEngine;
using UnityEngine.UI;

public class BlinkingText : MonoBehaviour
{
	public float		seconds = 1.0f;
	public Color 		color1 = Color.white;
	public Color		color2 = Color.red;

	float				elapsed = 0;
	int					state = 0;

	void Update ()
	{
		elapsed += Time.deltaTime;
		if (elapsed > seconds)
		{
			// Subtracting rather than resetting keeps the overshoot, so the phases do not drift.
			// The value a is the fraction of the current phase that has passed.
			elapsed -= seconds;

			if(++state == 4)
				state = 0;
		}
		var a = elapsed / seconds;
		switch (state) 
		{
			case 0:
				GetComponent<Text>().color = color1;
				break;

			case 1:
				GetComponent<Text>().color = Color.Lerp(color1, color2, a);
				break;

			case 2:
				GetComponent<Text>().color = color2;
				break;

			case 3:
				GetComponent<Text>().color = Color.Lerp(color2, color1, a);
				break;
		}
	}
}
