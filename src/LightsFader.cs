/*
 * Fades the child Lights in and out over fadeDuration, scaling each from its cached full
 * intensity. It also publishes 1 minus the fade level as the global shader float _FadeOut. Show
 * activates the object dark in WAIT, and FadeIn or FadeOut choose the direction. Update advances
 * elapsedTime, and at the end of a fade-out it deactivates the object. Callbacks passed to the
 * FadeIn and FadeOut overloads are invoked, then every subscriber is removed, so each runs once.
 */
using UnityEngine;
using System.Collections.Generic;
using static AutoHide;

public class LightsFader : MonoBehaviour {

	public enum Mode{
		STOP,
		WAIT,
		FADE_IN,
		FADE_OUT
	}

	[Tooltip("Duration of the fade animation")]
	public float fadeDuration = 0.3f;

	public Mode state;
	public float elapsedTime;

	[HideInInspector]
	public float intensity;

	public event Callback Closed;
	public event Callback Opened;

	/// <summary>
	/// Full intensity of each light, captured the first time OnEnable sees it.
	/// </summary>
	Dictionary<Light, float> intensities = new Dictionary<Light, float>();


	public void Show()
	{
		if(!gameObject.activeSelf)
		{
			SetIntensity(0f);
			gameObject.SetActive(true);
			state = Mode.WAIT;
		}
	}

	public void FadeIn()
	{
		// Returns when the object is active and already STOP or FADE_IN. An inactive object always
		// starts a fade-in.
		if(gameObject.activeSelf && state != Mode.FADE_OUT && state != Mode.WAIT)
			return;

		// Mirrors elapsed time so a reversal continues from the current level. Example: duration
		// 0.3, fading out at 0.1 (level 0.667), becomes fade-in at 0.2 (level 0.667).
		if(state == Mode.FADE_OUT)
			elapsedTime = fadeDuration - elapsedTime;
		else
			elapsedTime = 0;

		state = Mode.FADE_IN;

		if(!gameObject.activeSelf)
		{
			SetIntensity(0f);
			gameObject.SetActive(true);
		}
	}

	public void FadeIn(Callback callback)
	{
		Opened += callback;
		FadeIn();
	}

	public void FadeOut()
	{
		if(!gameObject.activeSelf || state == Mode.FADE_OUT)
			return;

		if(state == Mode.FADE_IN)
			elapsedTime = fadeDuration - elapsedTime;
		else
			elapsedTime = 0;

		state = Mode.FADE_OUT;
	}

	public void FadeOut(Callback callback)
	{
		Closed += callback;
		FadeOut();
	}

	public Mode State
	{
		get { return state; }
	}


		
	/// <summary>
	/// Adds newly found child lights, drops ones no longer found, then sets every light to 0, so
	/// the object is dark until a fade raises it.
	/// </summary>
	void OnEnable()
	{
		// Cache all the lights, they are the only ones that we want to fade
		Light[] childLights = GetComponentsInChildren<Light>();

		// check if one has been removed...
		List<Light> deletes = new List<Light>(intensities.Keys);
		foreach(var light in childLights)
		{
			deletes.Remove(light);
			if(!intensities.ContainsKey(light))
				intensities[light] = light.intensity;
		}

		foreach(var light in deletes)
		{
			if(intensities.ContainsKey(light))
				intensities.Remove(light);
		}

		foreach(var light in intensities.Keys)
		{
			if(light != null)
				light.intensity = 0;
		}
	}


	/// <summary>
	/// Re-captures every child light's current intensity as its full value, then sets them all to
	/// 0.
	/// </summary>
	public void LightsChanged()
	{
		intensities.Clear();

		OnEnable();
	}

	void SetIntensity(float delta)
	{
		intensity = delta;
		
		Shader.SetGlobalFloat("_FadeOut", 1.0f - delta);
		
		foreach(var light in intensities.Keys)
		{
			if(light != null)
				light.intensity = intensities[light] * delta;
		}
	}

	void Update()
	{
		switch(state)
		{
		case Mode.STOP:
			break;
		case Mode.FADE_IN:
			elapsedTime += Time.deltaTime;

			// elapsedTime overshoots on the last frame, so the level is capped at 1.
			SetIntensity(Mathf.Min(elapsedTime / fadeDuration, 1));

			if(elapsedTime > fadeDuration)
			{
				state = Mode.STOP;
			}

			// Opened is called on the first FADE_IN frame that has subscribers, not at the end of
			// the fade.
			if(Opened!=null)
			{
				Opened();
				foreach(Callback m in Opened.GetInvocationList())
				{
					Opened -= m;
				}
			}

			break;

		case Mode.FADE_OUT:
			elapsedTime += Time.deltaTime;

			SetIntensity(1f - Mathf.Min(elapsedTime / fadeDuration, 1));

			if(elapsedTime > fadeDuration)
			{
				state = Mode.STOP;
				// The object is deactivated before Closed subscribers run.
				gameObject.SetActive(false);

				if(Closed!=null)
				{
					Closed();
					foreach(Callback m in Closed.GetInvocationList())
					{
						Closed -= m;
					}
				}
			}

			break;
		}
	}
}
