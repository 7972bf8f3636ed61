/*
 * Component holding two public Vector3 endpoints, from and to.
 */
using UnityEngine;

public class RayLineInstances : MonoBehaviour
{
	public Vector3 from;
	public Vector3 to;
}
