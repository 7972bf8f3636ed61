/*
 * Fades in a CanvasGroup after each enable: it waits delay, activates fx, waits fadeDelay, then
 * raises alpha from 0 to 1 over fadeInTime. FadeOut lowers alpha over the same fadeInTime, calls
 * the callback, and then restarts the fade-in timer, so the fade-in sequence runs again while the
 * component stays enabled. Disable sets alpha to 1, hides fx and stops updates.
 */
using UnityEngine;

public class FadeCanvasGroup : MonoBehaviour 
{
    public delegate void Callback();
    [HideInInspector] public Callback fadeOutCallback;

	[Tooltip("Initial delay before the FX is shown")]
	public float		delay			= 0.0f;
	[Tooltip("If set, this FX will activate after the initial delay time")]
	public GameObject	fx				= null;
    CanvasGroup 		canvasGroup;

    float startTime;
    bool fadingOut;
    float fadeOutElapsed;

	[Tooltip("Initial delay before the canvas starts fading in, after the FX")]
	public float		fadeDelay		= 0.5f;
	[Tooltip("Total fade in time for the canvas group")]
	public float		fadeInTime		= 0.35f;

	void Start () 
	{
		canvasGroup = GetComponent<CanvasGroup>();
		// OnEnable runs before Start, so on the first enable canvasGroup is still null and this
		// reset is what clears alpha.
		if(canvasGroup != null)
		{
			canvasGroup.alpha = 0;
		}

		if(fx != null)
		{
			fx.SetActive(false);
		}
	}

    void OnEnable()
    {
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0;
        }

        if (fx != null)
        {
            fx.SetActive(false);
        }

        startTime = Time.time;

        // Running Update at once applies the starting state in the same frame the component is
        // enabled.
        Update();
    }
	
	void Update () 
	{
        if(fadingOut)
        {
            fadeOutElapsed += Time.deltaTime;
            // The fade-out reuses fadeInTime as its duration, for example 0.35 seconds.
            float percent = Mathf.Clamp01(fadeOutElapsed / fadeInTime);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1 - percent;
            }

            if(percent >= 1f)
            {
                fadingOut = false;

                if(fadeOutCallback != null)
                {
                    fadeOutCallback();
                }

                // Restarting the timer begins the delay and fade-in again from alpha 0.
                startTime = Time.time;
            }
        }
        else
        {
		    if(Time.time < startTime + delay)
			    return;

		    if(fx != null && !fx.activeSelf)
			    fx.SetActive(true);

		    if(Time.time < startTime + delay + fadeDelay)
			    return;

            // With delay 0, fadeDelay 0.5 and fadeInTime 0.35, alpha reaches 0.5 at 0.675 seconds
            // after the start.
            float percent = Mathf.Clamp01((Time.time - startTime - delay - fadeDelay) / fadeInTime);

		    if(canvasGroup != null)
		    {
			    canvasGroup.alpha = percent;
		    }
        }
	}

	public void Disable()
	{
		// The component is fetched again here so Disable also works before Start has run.
		canvasGroup = GetComponent<CanvasGroup>();
		if(canvasGroup != null)
		{
			canvasGroup.alpha = 1;
		}

		if(fx != null)
		{
			fx.SetActive(false);
		}

		this.enabled = false;
	}

	public void Enable()
	{
		this.enabled = true;
	}

    public void FadeOut(Callback callback = null)
    {
        fadingOut = true;
        fadeOutElapsed = 0.0f;
        fadeOutCallback = callback;
    }
}
