/*
 * Pulls live particles toward MagnetPoint in a repeating cycle. Elapsed time wraps every loopTime,
 * and the pull factor is (elapsed / totalTime)^2, clamped to 1. The factor is applied again every
 * frame, so particles close in faster later in the cycle.
 */
using UnityEngine;

public class ParticleAttractor : MonoBehaviour {

	public Transform MagnetPoint;

	ParticleSystem system;
	ParticleSystem.Particle[] p;

	float elapsed = 0;

	public float totalTime = 3;
	public float loopTime = 4;

	void Start () {
		system = GetComponent<ParticleSystem>();
	}

	void Update () {
		elapsed += Time.deltaTime;
		if(elapsed > loopTime) elapsed -= loopTime;

		float t = Mathf.Clamp01(elapsed/totalTime);
		t = Mathf.Pow(t,2);

		// Grows the particle buffer with 32 spare slots, so it is not reallocated on every small
		// increase.
		if(p == null || p.Length<system.particleCount)
			p = new ParticleSystem.Particle[system.particleCount + 32];

		// Converts the magnet into the particle system transform's local space.
		var pos = system.transform.worldToLocalMatrix.MultiplyPoint(MagnetPoint.position);

		int count = system.GetParticles(p);
		for(int i=0; i<count; i++)
		{
			p[i].position = Vector3.Lerp(p[i].position, pos, t);
		}

		system.SetParticles(p, count);
	}
}
