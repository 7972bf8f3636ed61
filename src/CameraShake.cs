/*
 * Jitters camTransform's local position around where it was when the component was enabled, for
 * shakeTime seconds with an amplitude that fades linearly to zero, then restores the position and
 * disables itself. Enabling it again restarts the shake.
 */
using UnityEngine;

public class CameraShake : MonoBehaviour {

    public Transform camTransform;

    private Vector3 originalPos;
    // How long the object should shake for.
    public float shakeTime = 1.0f;

    // Amplitude of the shake. A larger value shakes the camera harder.
    public float shakeAmount = 0.7f;

    void Awake()
    {
        if (camTransform == null)
        {
            camTransform = GetComponent(typeof(Transform)) as Transform;
        }

        shake = shakeTime;
    }

    void OnEnable()
    {
        originalPos = camTransform.localPosition;
        shake = shakeTime;
    }
    
    private float shake = 1.0f;
    private Vector3 lastValue = Vector3.zero;

    void Update()
    {
        if (shake > 0)
        {
            // Averaging each new random point with the previous one softens frame-to-frame jumps.
            Vector3 random = Vector3.Lerp(Random.insideUnitSphere, lastValue, 0.5f);
            lastValue = random;

            // With the defaults, at shake 0.5 the offset is scaled by 0.7 × 0.5 / 1.0 = 0.35.
            camTransform.localPosition = originalPos + random * shakeAmount * shake / shakeTime;
            shake -= Time.deltaTime;
        }
        else
        {
            shake = 0f;
            camTransform.localPosition = originalPos;
            // Disabling stops Update. The next OnEnable captures a new resting position and
            // restarts the timer.
            this.enabled = false;
        }
    }
}
