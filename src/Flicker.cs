/*
 * Varies a Light's intensity along a cosine between the minimum and maximum, picking a new random
 * angular speed after each full cycle.
 */
using System;
using UnityEngine;

public class Flicker : MonoBehaviour
{
	public float minimumIntensity = 0.5f;
	public float maximumIntensity = 2.0f;
	public float minimumSpeed = 2.0f;
	public float maximumSpeed = 2.0f;

	float elapsed = 0;
	float currentSpeed;
	float nextChange = 0.0f;

	private Light m_Light;
	public Light Light
	{
		get
		{
			if(m_Light == null)
			{
				m_Light = GetComponent<Light>();
			}
			return m_Light;
		}
	}

	void Start()
	{
	}

	void Update()
	{
		elapsed += Time.deltaTime;
		if(elapsed >= nextChange)
		{
			currentSpeed = UnityEngine.Random.Range(minimumSpeed, maximumSpeed);
			elapsed = 0;
			// The next change comes after one full period, 2π divided by the speed; a speed of 2
			// gives about 3.14 seconds.
			nextChange = Mathf.PI * 2.0f / currentSpeed;
		}

		// The cosine is 1 when elapsed resets, so each cycle starts at maximumIntensity.
		float percent = 0.5f + Mathf.Cos(elapsed * currentSpeed) * 0.5f;
		Light.intensity = Mathf.Lerp(minimumIntensity, maximumIntensity, percent);
	}
}
