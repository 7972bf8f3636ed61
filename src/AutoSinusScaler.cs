/*
 * Pulses localScale as the starting scale times a factor that swings sinusoidally between minScale
 * and maxScale, one full cycle per period seconds.
 */
using UnityEngine;

public class AutoSinusScaler : MonoBehaviour
{
	public	float			minScale = 1.0f;
	public	float			maxScale = 2.0f;
	public	float			period = 1.0f;

	float					t = 0;
	Vector3 				baseScale;
	
	void Start()
	{
		baseScale = transform.localScale;
	}
	
	void Update()
	{
		t += Time.deltaTime / period;
		// Only the fractional part is kept, for example 1.3 becomes 0.3.
		if(t > 1.0f) 
		    t -= (int)t;

		// With the defaults, t=0 gives 1.5, t=0.25 gives 2 and t=0.75 gives 1.
		float currentScale = (maxScale - minScale) * (0.5f + 0.5f*Mathf.Sin(t*Mathf.PI*2)) + minScale;
		transform.localScale = baseScale * currentScale;
	}
}
