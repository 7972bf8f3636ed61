/*
 * Throws a die with physics while recording its local position and Euler angles on each physics
 * step, then plays that record back on a kinematic body, optionally turned 180° about the
 * reference object's up axis. Up is the reference object's local -Z, and every unpaused step
 * outside playback adds magnitude to the velocity along it. Prepare loads the die's material and,
 * through RemapFaces, rewrites the mesh UVs and dieFaces. In trick mode the labels are turned so
 * that the face in resultingFace shows desiredResult, so resultingFace should already be set, for
 * example by CheckAnimation over a finished record.
 */
using UnityEngine;
using System.Collections.Generic;

public class DiceBehaviour : MonoBehaviour {

	public bool flip = false;
	/// <summary>
	/// Added to the body's velocity along up on each simulated physics step.
	/// </summary>
	public float magnitude = 0.981f;
	public float startupForce = 1.0f;
	/// <summary>
	/// Its local -Z is the up direction, and its local axes also set the throw direction in
	/// StartRecording.
	/// </summary>
	public GameObject referenceObject;
	[HideInInspector]
	public Vector3 startupVelocity;
	[HideInInspector]
	public Vector3 startupAngularVelocity;
	[HideInInspector]
	public Vector3 startupPosition;
	[HideInInspector]
	public Quaternion startupRotation = Quaternion.identity;
	[HideInInspector]
	public bool stopped = false;

	public Dice.Type desiredResult;
	public bool trick = false;
	public Dice die;

	public bool paused = false;
	[HideInInspector]
	public int resultingFace;
	[HideInInspector]
	public Dice.Type resultingFaceType;

	[HideInInspector]
	public bool recording = false;
	private int recordingPause = 0;
	[HideInInspector]
	public bool playing = false;
	private int frameIndex;
	[System.Serializable]
	public struct State {
		public float x, y, z;
		public float a, b, c;
	}
	[HideInInspector]
	public List<State> record;

	/// <summary>
	/// Local unit directions of the six faces; the array index is the face id used by
	/// resultingFace, dieFaces and the rotation cycles in RemapFaces.
	/// </summary>
	private Vector3[] faces = {
		Vector3.up, Vector3.right,
		Vector3.down, Vector3.back,
		Vector3.forward, Vector3.left,
	};

	/// <summary>
	/// Captured from the first mesh that is remapped and shared by every die, so every later remap
	/// starts from that mesh's UVs.
	/// </summary>
	private static Vector2[] originalUVs = null;
	/// <summary>
	/// Maps a symbol id to its type; the same id picks the texture cell in FaceUV.
	/// </summary>
	private static Dice.Type[] faceTypes = {
		Dice.Type.DARKNESS, Dice.Type.MISS,
		Dice.Type.EARTH, Dice.Type.AIR,
		Dice.Type.WATER, Dice.Type.FIRE
	};

	/// <summary>
	/// Turns a texture cell (column x 0–1, row y 0–2) into a face index, two per row: (1, 2) gives
	/// 5. Any cell outside that grid gives 0.
	/// </summary>
	private int FaceIndex(int x, int y) {
		switch (x) {
		case 0:
			switch (y) {
			case 0: return 0;
			case 1: return 2;
			case 2: return 4;
			}
			break;
		case 1:
			switch (y) {
			case 0: return 1;
			case 1: return 3;
			case 2: return 5;
			}
			break;
		}
		return 0;
	}

	private void AddFacesToList(List<int> faces, int face, int count) {
		while (count-- > 0) {
			faces.Add(face);
		}
	}

	/// <summary>
	/// Symbol s sits at column s % 2 and row s / 2, with each cell 83/256 wide, so 5 gives (83/256,
	/// 166/256).
	/// </summary>
	private Vector2 FaceUV(int faceSymbol) {
		const float step = 83.0f / 256.0f;
		switch (faceSymbol) {
		case 0: return new Vector2(0.0f, 0.0f);
		case 1: return new Vector2(step, 0.0f);
		case 2: return new Vector2(0.0f, step);
		case 3: return new Vector2(step, step);
		case 4: return new Vector2(0.0f, 2.0f*step);
		case 5: return new Vector2(step, 2.0f*step);
		}
		return Vector2.zero;
	}

	/// <summary>
	/// Cycles four slots one step: each slot takes the value from the next id and the last slot
	/// takes the first, so a value at ids[k] moves to ids[k-1].
	/// </summary>
	void RotateFaces(List<int> faces, int[] ids) {
		int last = faces[ids[0]];
		faces[ids[0]] = faces[ids[1]];
		faces[ids[1]] = faces[ids[2]];
		faces[ids[2]] = faces[ids[3]];
		faces[ids[3]] = last;
	}

	/// <summary>
	/// Lists a symbol id for each face from the die's counts, in type order; the code below reads
	/// six entries, so the counts are expected to sum to six.
	/// </summary>
	private void RemapFaces(Dice dice) {
		List<int> faces = new List<int>();
		AddFacesToList(faces, 0, dice.facesDarkness);
		AddFacesToList(faces, 1, dice.facesMiss);
		AddFacesToList(faces, 2, dice.facesEarth);
		AddFacesToList(faces, 3, dice.facesAir);
		AddFacesToList(faces, 4, dice.facesWater);
		AddFacesToList(faces, 5, dice.facesFire);
		if (trick) {
			int desiredFace = -1;
			// Keeps the last matching face, so with duplicates the highest index wins.
			for (int i = 0; i < 6; i++) {
				if (faceTypes[faces[i]] == desiredResult)
					desiredFace = i;
			}
			if (desiredFace == -1) {
				Debug.LogError("Desired die result " + desiredResult + " not present in die :(");
			} else {
				if (resultingFace != desiredFace) {
					// Each row lists four faces around one axis in turn order, so cycling a row is
					// a quarter turn of the labels; every pair of distinct faces lies in at least
					// one row.
					int[][] rotations = {
						new int[] {4, 2, 3, 0},
						new int[] {5, 4, 1, 3},
						new int[] {2, 5, 1, 0}
					};
					int axisId = 0;
					for (; axisId < 3; axisId++) {
						int count = 0;
						for (int i = 0; i < 4; i++) {
							if (rotations[axisId][i] == resultingFace ||
								rotations[axisId][i] == desiredFace)
									count++;
						}
						if (count == 2) break;
					}
					// Turns the first row holding both faces until the landed face carries the
					// wanted type. For example, with landed face 0, wanted face 2 and row {4, 2,
					// 3, 0}, one turn moves the symbol to 4 and the next to 0.
					for (int i = 0; i < 6; i++) {
						if (faceTypes[faces[resultingFace]] == desiredResult)
							break;
						RotateFaces(faces, rotations[axisId]);
					}
				}
			}
		}

		Mesh mesh = gameObject.GetComponent<MeshFilter>().mesh;
		if (originalUVs == null) {
			originalUVs = new Vector2[mesh.uv.Length];
			mesh.uv.CopyTo(originalUVs, 0);
		}
		Vector2[] newUVs = new Vector2[originalUVs.Length];
		// Outside trick mode the cached UVs are restored, which undoes any earlier trick remap.
		if (!trick) {
			originalUVs.CopyTo(newUVs, 0);
		} else {
			for (int i = 0; i < newUVs.Length; i++) {
				// Strips a 1/64 margin to find a UV's cell. For example, (0.5, 0.1) is in column
				// 1, row 0, so face 1; it keeps its in-cell offset (0.1758, 0.1) and moves to the
				// cell of faces[1].
				int stepX = (int)((originalUVs[i].x - (1.0f/64.0f)) / (83.0f/256.0f));
				int stepY = (int)((originalUVs[i].y - (1.0f/64.0f)) / (83.0f/256.0f));
				int faceIdx = FaceIndex(stepX, stepY);
				float newU = originalUVs[i].x % (83.0f / 256.0f);
				float newV = originalUVs[i].y % (83.0f / 256.0f);
				newUVs[i] = new Vector2(newU, newV) + FaceUV(faces[faceIdx]);
			}
		}
		mesh.uv = newUVs;

		dieFaces = new Dice.Type[6];
		for (int i = 0; i < 6; i++) {
			dieFaces[i] = faceTypes[faces[i]];
		}
	}

	private Dice.Type[] dieFaces;
	/// <summary>
	/// Shared by every die, so bounces at the same moment play at most one sound per 0.2 s.
	/// </summary>
	private static float lastDiceFX = 0.0f;

	/// <summary>
	/// Returns the face whose transformed direction lands nearest the point one unit up from the
	/// body's centre, that is, the face pointing most upward.
	/// </summary>
	private int GetCurrentFace() {
		Vector3 upward = referenceObject.transform.TransformDirection(new Vector3(0, 0, -1));
		Vector3 center = GetComponent<Rigidbody>().position + upward;
		int result = -1;
		float minDistance = 0.0f;
		for (int i = 0; i < 6; i++) {
			float distance = (center - transform.TransformPoint(faces[i])).sqrMagnitude;
			if (i == 0 || minDistance > distance) {
				minDistance = distance;
				result = i;
			}
		}
		return result;
	}

	/// <summary>
	/// Applies the current recorded frame once per rendered frame, while only FixedUpdate advances
	/// frameIndex.
	/// </summary>
	void Update() {
		if (playing) {
			if (frameIndex < record.Count) {
				Vector3 upward = referenceObject.transform.TransformDirection(new Vector3(0, 0, -1));
				State state = record[frameIndex];
				transform.localPosition = new Vector3(state.x, state.y, state.z);
				transform.localEulerAngles = new Vector3(state.a, state.b, state.c);
				if (flip) {
					transform.RotateAround(referenceObject.transform.position, upward, 180);
				}
			}
		}
	}

	void FixedUpdate () {
		Vector3 upward = referenceObject.transform.TransformDirection(new Vector3(0, 0, -1));
		if (paused) {
			return;
		}
		// After frame 10, a frame that has not moved since the previous one ends playback, and a
		// low point in y plays one of six dice sounds.
		if (playing) {
			if (frameIndex < record.Count) {
				if (frameIndex > 10 && frameIndex < record.Count - 1) {
					Vector3 next = new Vector3(record[frameIndex + 1].x, record[frameIndex + 1].y, record[frameIndex + 1].z);
					Vector3 current = new Vector3(record[frameIndex].x, record[frameIndex].y, record[frameIndex].z);
					Vector3 last = new Vector3(record[frameIndex - 1].x, record[frameIndex - 1].y, record[frameIndex - 1].z);
					if ((current - last).magnitude < 0.00001f) {
						frameIndex = record.Count;
					}
					if (current.y < next.y && current.y < last.y && lastDiceFX < Time.time - 0.2f) {
						Zomon.AudioPlayer.PlayFX("Dice_" + Random.Range(1, 7));
						lastDiceFX = Time.time;
					}
				}
				frameIndex++;
				// At the end the face is measured again; a mismatch is logged and the measured
				// face is kept, while trick mode reports desiredResult regardless.
				if (frameIndex >= record.Count) {
					if (!stopped)
					{
						stopped = true;
						int face = GetCurrentFace();
						if (face != resultingFace)
						{
							Debug.LogError("Die " + gameObject.name + " ends with face " + face + " but is expected to end with " + resultingFace);
							resultingFace = face;
						}
						if(trick)
						{
							resultingFaceType = desiredResult;
						} else {
							resultingFaceType = dieFaces[face];
						}
					}
				}
			}
			return;
		}
		// A squared speed under 0.25, meaning a speed under 0.5, counts as settled; the result is
		// then set once, until stopped is cleared.
		float velocity = GetComponent<Rigidbody>().velocity.sqrMagnitude;
		if (velocity < 0.25f && !stopped) {
			stopped = true;
			int face = GetCurrentFace();
			resultingFace = face;
			if (dieFaces != null) {
				resultingFaceType = dieFaces[face];
			} else {
				Debug.LogError("Internal error: invalid face " + face + " for die faces array with " + (dieFaces == null ? 0 : dieFaces.Length) + " faces");
			}
		}
		// This runs before the recording check, so the push also happens during the skipped first
		// steps.
		GetComponent<Rigidbody>().velocity += magnitude * upward;
		if (recording) {
			if (recordingPause > 0) {
				recordingPause--;
				return;
			}
			State state = new State();
			state.x = transform.localPosition.x;
			state.y = transform.localPosition.y;
			state.z = transform.localPosition.z;
			state.a = transform.localEulerAngles.x;
			state.b = transform.localEulerAngles.y;
			state.c = transform.localEulerAngles.z;
			record.Add(state);
		}
	}

	/// <summary>
	/// Runs before every throw or reset so the material and labels follow the current die and trick
	/// settings. Without a die it uses one face of each type.
	/// </summary>
	private void Prepare()
	{
		// Debug fallback
		if (die == null)
		{
			die = new Dice();
			die.facesAir = 1;
			die.facesDarkness = 1;
			die.facesWater = 1;
			die.facesFire = 1;
			die.facesEarth = 1;
			die.facesMiss = 1;
		}

		// Update mesh's material
		Material diceMaterial = Resources.Load<Material>("dice/Materials/" + die.code);
		// Falls back to the default material; if neither loads, the current material stays.
		if (diceMaterial == null) {
			diceMaterial = Resources.Load<Material>("dice/Materials/default");
		}
		if (diceMaterial != null) {
            GetComponent<Renderer>().material = diceMaterial;
		}

		// Remap faces according to info about die
		RemapFaces(die);
	}

	public void StartRecording() {
		Prepare();

		// Start recording dies
		recording = true;
		record = new List<State>();
		// The first two physics steps are not recorded.
		recordingPause = 2;
		Vector3 forward = referenceObject.transform.TransformDirection(new Vector3(-1, 0, 0));
		GetComponent<Rigidbody>().isKinematic = false;
		// forward is the reference object's -X and the factor is negative, so the throw travels
		// along its +X, scaled by startupForce.
		GetComponent<Rigidbody>().velocity = (Random.Range(-12, -16)) * forward * startupForce;
		GetComponent<Rigidbody>().angularVelocity = new Vector3(Random.Range(0, 30), Random.Range(0, 20), Random.Range(0, 20));
		// Raised so the random spin, up to 29 rad/s on x, is not clamped.
		GetComponent<Rigidbody>().maxAngularVelocity = 30f;
		// The launch state is stored so Reset can restart this same throw.
		startupVelocity = GetComponent<Rigidbody>().velocity;
		startupAngularVelocity = GetComponent<Rigidbody>().angularVelocity;
		startupPosition = GetComponent<Rigidbody>().position;
		startupRotation = GetComponent<Rigidbody>().rotation;
		stopped = false;
	}

	private void Start() {
		startupVelocity = GetComponent<Rigidbody>().velocity;
		startupAngularVelocity = GetComponent<Rigidbody>().angularVelocity;
		startupPosition = GetComponent<Rigidbody>().position;
		startupRotation = GetComponent<Rigidbody>().rotation;
	}

	public void Reset() {
		Prepare();

		// Reset physics state
		GetComponent<Rigidbody>().isKinematic = false;
		GetComponent<Rigidbody>().velocity = startupVelocity;
		GetComponent<Rigidbody>().angularVelocity = startupAngularVelocity;
		GetComponent<Rigidbody>().position = startupPosition;
		GetComponent<Rigidbody>().rotation = startupRotation;
		stopped = false;
	}

	/// <summary>
	/// Clears trick and resultingFace so Prepare restores the plain labels, returns to the stored
	/// start, then launches a new random throw.
	/// </summary>
	public void Reroll() {
		playing = false;
		resultingFace = 0;
		trick = false;
		Reset();
		StartRecording();
	}

	/// <summary>
	/// Kinematic, so physics stops moving the body while the record drives it; stopped is cleared
	/// so the result is measured again at the end.
	/// </summary>
	public void Replay() {
		GetComponent<Rigidbody>().isKinematic = true;
		playing = true;
		stopped = false;
		recording = false;
		frameIndex = 0;
		transform.position = startupPosition;
		transform.rotation = startupRotation;
	}

	/// <summary>
	/// Cuts the record at the first frame that did not move, then rotates each face direction by
	/// the last stored angles. The direction nearest (0,0,-1) in the record's local space becomes
	/// resultingFace, and an empty record leaves it unchanged.
	/// </summary>
	public void CheckAnimation() {
		for (int i = 1; i < record.Count; i++) {
			Vector3 current = new Vector3(record[i].x, record[i].y, record[i].z);
			Vector3 last = new Vector3(record[i - 1].x, record[i - 1].y, record[i - 1].z);
			if ((current - last).magnitude < 0.00001f) {
				record.RemoveRange(i, record.Count - i);
				break;
			}
		}
		if (record.Count > 0) {
			Vector3 up = new Vector3(0, 0, -1);
			DiceBehaviour.State state = record[record.Count - 1];
			Matrix4x4 M = new Matrix4x4();
			M.SetTRS(Vector3.zero, Quaternion.Euler (new Vector3(state.a, state.b, state.c)), Vector3.one);
			int result = -1;
			float minDistance = 0.0f;
			for (int i = 0; i < 6; i++) {
				float distance = (up - M.MultiplyVector(faces[i])).sqrMagnitude;
				if (i == 0 || minDistance > distance) {
					minDistance = distance;
					result = i;
				}
			}
			resultingFace = result;
		}
	}
}
