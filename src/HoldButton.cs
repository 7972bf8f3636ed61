/*
 * A Button that, once held for timeToHold seconds, sends itself a pointer-up and raises onHold.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class HoldButton : Button
{
	private float pressedTime = 0;

	[Tooltip("Seconds to wait before firing the event when the button is being hold")]
	private float timeToHold = 1.0f;

	public delegate void HoldAction();
	public event HoldAction onHold;

	public void ClearHoldActions()
	{
		onHold = null;
	}

	void Update()
	{
		if(IsPressed())
		{
			pressedTime += Time.deltaTime;
			if(pressedTime >= timeToHold)
			{
				// The synthetic pointer-up ends the press, so IsPressed turns false and
				// pressedTime resets on the next frame, which makes onHold fire once per hold.
				ExecuteEvents.Execute(gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);

				if(onHold != null)
					onHold();
			}
		}
		else
		{
			pressedTime = 0;
		}
	}
}
