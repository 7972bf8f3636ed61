/*
 * Shows queued text hints one at a time in a strip. Each hint is cloned from a template Text,
 * slides in from the right, pauses, scrolls left if it is too wide, pauses again, slides out, and
 * then goes back to the end of the queue so the hints cycle. ClearHints destroys the queued hints
 * and makes the current hint leave and be destroyed instead of requeued. Update drives the state
 * machine one step per frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class AutoScroller : MonoBehaviour
{	
	enum State
	{
		NO_HINT,
		HINT_ENTERING,
		HINT_PAUSE,
		HINT_SCROLLING,
		HINT_PAUSE2,
		HINT_LEAVING
	};

    public  Text                    sampleTextObject;

	private	State 					state;
	private Queue<GameObject>		hintsQueue = new Queue<GameObject>();
	private GameObject				currentHint;
	/// <summary>
	/// When true, the current hint is destroyed after it leaves instead of being requeued.
	/// </summary>
	private bool					currentHintNotInQueue = false;

	public	float					enteringSpeed = 0.9f;
	public	float					pauseSeconds = 3.0f;
	public	float					scrollingSpeed = 2.0f;
	public	float					pause2Seconds = 1.5f;
	public	float					margin = 50.0f;
	float							pauseRemaining = 0.0f;

	public void ClearHints()
	{
		foreach(var hint in hintsQueue) 
		{
			if(currentHint != hint)
			{
				Destroy(hint);
			}
		}
		hintsQueue.Clear();

		if(currentHint != null)
		{
			currentHintNotInQueue = true;
			state = State.HINT_LEAVING;
		}
	}

	public void AddHint(string text)
	{
		var newHintObj = GameObject.Instantiate(sampleTextObject.gameObject);
		var newText = newHintObj.GetComponent<Text>();
		newText.text = text;

		newHintObj.transform.SetParent(transform, false);

		newHintObj.SetActive(false);
		// Fitting the width to the text's preferred width lets later states use the rect size as
		// the text's length.
		newHintObj.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newHintObj.GetComponent<Text>().preferredWidth);
        
		hintsQueue.Enqueue(newHintObj);
	}
	
	void Start()
	{
		sampleTextObject.gameObject.SetActive(false);
	}
	
	void Update()
	{
		var currentTransform = currentHint? 
		    currentHint.GetComponent<RectTransform>() : null;
		var rt = this.GetComponent<RectTransform>();

		switch (state)
		{
			// Has a new hint in the queue?
		case State.NO_HINT:
			if(hintsQueue.Count == 0)
				break;
			
			currentHint = hintsQueue.Dequeue();
			currentHint.SetActive(true);
			currentTransform = currentHint.GetComponent<RectTransform>();

			// Each hint starts at half the strip width, for example 200 for a 400 wide strip.
			currentTransform.anchoredPosition = new Vector2(rt.rect.size.x/2, 0);
			state = State.HINT_ENTERING;

			currentHintNotInQueue = false;
			break;

		case State.HINT_ENTERING:
			{
				float minX = -rt.rect.size.x/2 + margin;
				// The end x is the larger of the two values. With a 400 wide strip and margin 50,
				// minX is -150. A 100 wide text stops at -50, while a 500 wide text stops at the
				// margin, -150.
				float maxX = -currentTransform.rect.size.x/2 * currentTransform.localScale.x;
                Vector2 endPosition = new Vector2(Mathf.Max(minX, maxX), 0);

				// Lerping from end toward the current position with 0.9 keeps 90% of the remaining
				// distance each frame, for example 200, then 180, then 162. The move counts as
				// finished within 2 units and depends on the frame rate.
				currentTransform.anchoredPosition = Vector2.Lerp(endPosition, currentTransform.anchoredPosition, enteringSpeed);

				if(Mathf.Abs((endPosition - currentTransform.anchoredPosition).magnitude) < 2.0f)
				{
					pauseRemaining = pauseSeconds;
					state = State.HINT_PAUSE;
				}
			}
			break;

		case State.HINT_PAUSE:
			pauseRemaining -= Time.deltaTime;
			if(pauseRemaining < 0.0f)
			{
				// A hint scrolls only if its scaled width exceeds the strip width minus both
				// margins.
				if(currentTransform.rect.size.x * currentTransform.localScale.x > rt.rect.size.x - 2*margin)
				{
					state = State.HINT_SCROLLING;
				}
				else
				{
					state = State.HINT_LEAVING;
				}
			}
			break;

		case State.HINT_SCROLLING:
			{
                Vector2 endPosition = new Vector2(rt.rect.size.x / 2 - margin - currentTransform.rect.size.x * currentTransform.localScale.x, 0);
				// The hint moves a fixed number of units per frame, not per second, until its
				// right end reaches the right margin.
				currentTransform.anchoredPosition -= new Vector2(scrollingSpeed, 0);

				if(currentTransform.anchoredPosition.x < endPosition.x)
				{
					pauseRemaining = pause2Seconds;
					state = State.HINT_PAUSE2;
				}
			}
			break;

		case State.HINT_PAUSE2:
			pauseRemaining -= Time.deltaTime;
			if(pauseRemaining < 0.0f)
			{
				state = State.HINT_LEAVING;
			}
			break;

		case State.HINT_LEAVING:
			{
				Vector2 endPosition = new Vector2(-rt.rect.size.x/2 - currentTransform.rect.size.x, 0);

				currentTransform.anchoredPosition = Vector2.Lerp(endPosition, currentTransform.anchoredPosition, enteringSpeed);
				if(Mathf.Abs((currentTransform.anchoredPosition - endPosition).magnitude) < 2.0f)
				{
					state = State.NO_HINT;
					// A hint that was cleared is destroyed. Otherwise it is hidden and requeued,
					// so the hints repeat in order.
					if(currentHintNotInQueue)
					{
						Destroy(currentHint);
					}
					else
					{
						currentHint.SetActive(false);
						hintsQueue.Enqueue(currentHint);
					}
					currentHint = null;
				}
			}
			break;
		}
	}
}
