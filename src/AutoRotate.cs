/*
 * Spins the object, either smoothly using rotation as degrees per second, or in fixed steps of the
 * whole rotation every timeStepSeconds.
 */
using UnityEngine;

public class AutoRotate : MonoBehaviour
{
	public bool				continuous;
	public Vector3			rotation = new Vector3(0, 0, -22.75f);
	public float			timeStepSeconds = 0.033f;

	float lastRotationTime;
	
	// Update is called once per frame
	void Update ()
	{
		if(continuous)
		{
			gameObject.transform.Rotate(Time.deltaTime * rotation);
		}
		else
		{
			// A lastRotationTime of zero marks the first frame, which only records the time.
			if(lastRotationTime == 0)
			{
				lastRotationTime = Time.time;
			}
			else
			{
				if(Time.time > lastRotationTime + timeStepSeconds)
				{
					gameObject.transform.Rotate(rotation);
					// Advancing by one step keeps a fixed cadence. If the object has fallen
					// behind, the time snaps forward, so at most one step is applied per frame.
					lastRotationTime += timeStepSeconds;
					if(lastRotationTime < Time.time)
					{
						// Missed frames? Too slow perhaps?
						lastRotationTime = Time.time;
					}
				}
			}
		}
	}
}
