/*
 * Each frame, binary-searches along the camera's original offset to this object for a distance
 * where the two reference points, moved together with this object, are about one screen width
 * apart on screen, then adds bias.
 */
using UnityEngine;

public class AutoPosition : MonoBehaviour
{
    public Camera       cam;
    public Transform	refL;
    public Transform	refR;
    Vector3 			baseDistance;
	public Vector3		bias = Vector3.zero;
   
    void Start()
    {
		baseDistance = transform.position - cam.transform.position;
	}

    void LateUpdate()
    {
		const float Near = 0.1f;
		const float Far = 10.0f;
		Vector3 begin = cam.transform.position + baseDistance * Near;
		Vector3 end = cam.transform.position +baseDistance * Far;

		var refDistanceL = refL.position - transform.position;
		var refDistanceR = refR.position - transform.position;

		Vector3 result = transform.position;

		var margin = cam.pixelWidth;

		const int MaxIters = 16;
		// Sixteen halvings run between 0.1 and 10 times the start offset. When the projected gap
		// is narrower than the screen, the search range shrinks toward the camera, which widens
		// the gap; otherwise it shrinks away from the camera.
		for(int i = 0; i < MaxIters; ++i)
		{
			result = (begin + end) *0.5f;
			var sL = cam.WorldToScreenPoint(result + refDistanceL);
			var sR = cam.WorldToScreenPoint(result + refDistanceR);

			var d2 = (sL - sR).magnitude;

			if(d2 < margin)
			{
				end = result;
			}
			else
			{
				begin = result;
			}
		}

		transform.position = result + bias;
    }
}
