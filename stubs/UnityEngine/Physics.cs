// Stand-in for the Unity engine: Rigidbody. No physics is simulated; the values are kept.
namespace UnityEngine
{
	public sealed class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public float maxAngularVelocity { get; set; } = 7f;
		public bool isKinematic { get; set; }

		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		// Nothing is simulated, so a force changes nothing.
		public void AddForce(Vector3 force) { }
	}
}
