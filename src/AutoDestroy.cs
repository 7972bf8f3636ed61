/*
 * Destroys its GameObject once more than destroyAfterSeconds of scaled game time have passed since
 * it was last enabled.
 */
using UnityEngine;

public class AutoDestroy : MonoBehaviour {

	float elapsed;

    [Tooltip("Destroy the object when that much time passes")]
	public float destroyAfterSeconds = 2.00f;

	// Use this for initialization
	void OnEnable () {
		elapsed = 0;
	}
	
	// Update is called once per frame
	void Update () {
		elapsed += Time.deltaTime;
		if (elapsed > destroyAfterSeconds) Destroy(gameObject);
	}
}
