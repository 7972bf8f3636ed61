using UnityEngine;

/// <summary>
/// Gravity script that takes a reference object and looks "downward" in order to
/// guide the gravity with which the rigidbody will attract.
/// "Downward" in this case is our local -y axis.
/// </summary>
public class GravityDirection : MonoBehaviour
{
    public GameObject referenceObject;
    public float magnitude = 0.981f;

    void FixedUpdate()
    {
        Vector3 gravityDirection = referenceObject.transform.TransformDirection(Vector3.down);
        GetComponent<Rigidbody>().velocity += magnitude * gravityDirection;
    }
}
