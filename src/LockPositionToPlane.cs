/*
 * Each LateUpdate, also in edit mode, projects this object's position onto a plane. The plane
 * passes through referenceObject, with normal given in the reference's local space. The projected
 * point goes to targetObject if set, otherwise to this object. The moved object is scaled by
 * scaleFactor * clamp01(1 - d * distanceScale). Rotation can optionally be copied from the
 * reference.
 */
using UnityEngine;

[ExecuteInEditMode]
public class LockPositionToPlane : MonoBehaviour{

	public Transform referenceObject;
	public Transform targetObject;

	public bool forceUpdate = false;
	public bool lockRotation = false;

	public Vector3 normal = Vector3.up;
	public float distanceScale = 0.25f;
	public float scaleFactor = 1.0f;

	private Plane plane = new Plane();
	private Vector3 lastPosition = Vector3.zero;
	/// <summary>
	/// Captured once in Start, so scaling without a target measures from where this object started.
	/// </summary>
	private Vector3 baseLocalPosition;
	private bool alreadyInitialized = false;


	void Start(){
		if (!alreadyInitialized) {
			baseLocalPosition = this.transform.localPosition;
			alreadyInitialized = true;
		}
	}


	void LateUpdate(){

		if(referenceObject == null) return;

		// With a target this runs every frame. Otherwise it runs only after this object moved, or
		// when forceUpdate is set.
		if (targetObject != null || transform.position != lastPosition || forceUpdate) { 
			// update plane
			plane.SetNormalAndPosition( referenceObject.TransformDirection(normal), referenceObject.position);
			
			Vector3 position = transform.position;
			
			var distance = plane.GetDistanceToPoint(position);
			
			// Distance is signed, so subtracting normal * distance lands on the plane from either
			// side.
			position -= plane.normal * distance;
			
            if (targetObject == null)
                transform.position = position;
            else
                targetObject.position = position;
			
            // Position has changed. Update scale.
            // The closer the stone is to its base, the bigger it should
            // appear.
            float newScale;

            if (targetObject == null)
            {
                // Uses the offset from the starting local position rather than the plane distance.
                newScale = scaleFactor * Mathf.Clamp01(1.0f - (transform.localPosition - baseLocalPosition).magnitude * distanceScale);
                transform.localScale = new Vector3(newScale, newScale, newScale);
            }
            else
            {
                // Example: distance 2 and distanceScale 0.25 give 0.5 * scaleFactor. Distance 4 or
                // more gives 0, and points below the plane clamp to 1.
                newScale = scaleFactor * Mathf.Clamp01(1.0f - distance * distanceScale);
                targetObject.localScale = new Vector3(newScale, newScale, newScale);
            }
            

			lastPosition = transform.position;

			if (lockRotation) {
                if (targetObject == null)
                    transform.rotation = referenceObject.rotation;
                else
                    targetObject.rotation = referenceObject.rotation;
			}
		}
	}
	
}
