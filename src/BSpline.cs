using UnityEngine;
using System.Collections.Generic;

public class BSpline {
	private class ControlPoints {
		public Vector2 left;
		public Vector2 right;

		public List<float> segmentDistances;
	}

	public float Strength = 0.5f;
	
	private List<Vector2> terminals;
	private List<ControlPoints> controlPoints;
	private List<float> lengths;
	
	private int SegmentCount = 16;

	public BSpline() 
	{
		terminals = new List<Vector2>();
	}
	
	public void AddPoint(Vector2 v)
	{
		terminals.Add(v);
		controlPoints = null;
		lengths = null;
	}

	public int GetPointCount() {
		return terminals.Count;
	}

	public float GetTotalLength() {
		if(lengths == null) {
			CalculateLengths();
		}

		float length = 0;
		for(int i = 0; i < lengths.Count; ++i) {
			length += lengths[i];
		}
		return length;
	}

	public float GetLengthUpToPoint(int index) {
		if(lengths == null) {
			CalculateLengths();
		}

		float length = 0;
		for(int i = 0; i < index; ++i) {
			length += lengths[i];
		}
		return length;
	}

	public Vector2 InterpolateAtLength(float distance) {
		if(terminals == null || terminals.Count == 0) {
			return Vector2.zero;
		}

		if(lengths == null) {
			CalculateLengths();
		}
		if(controlPoints == null) {
			CalculateControlPoints();
		}

		if(distance < 0) {
			return terminals[0];
		}

		for(int i = 0; i < lengths.Count; ++i) {
			if(distance <= lengths[i]) {
				int searchIndex = controlPoints[i].segmentDistances.BinarySearch(distance);
				// searchIndex is the index of the lower bounds of the segment if it's a hit, or the negative of the index of the first element greater than the search distance if it's a miss

				// find the percent t value needed to get the distance within this bezier segment
				float t;
				if(searchIndex >= 0) {
					// exact t match, just return the state
					t = (float)searchIndex / (float)(SegmentCount - 1);
				} else {
					// did not find distance, interpolate t from nearest points
					searchIndex = ~searchIndex - 1; // start with closest distance below, index must be a value greater than 0 because of the check above
					float low_t = (float)(searchIndex) / (float)(SegmentCount - 1);
					float high_t = (float)(searchIndex + 1) / (float)(SegmentCount - 1);

					float low_d = controlPoints[i].segmentDistances[searchIndex];
					float high_d = controlPoints[i].segmentDistances[searchIndex < SegmentCount - 1 ? searchIndex + 1 : searchIndex];

					float p = (distance - low_d) / (high_d - low_d); // percent
					t = low_t + (high_t - low_t) * p;
				}

				return InterpolateSegment(terminals[i], controlPoints[i].right, controlPoints[i + 1].left, terminals[i + 1], t);
			}

			distance -= lengths[i];
		}

		return terminals[terminals.Count - 1];
	}

	private void CalculateControlPoints() {
		controlPoints = new List<ControlPoints>();
		for(int i = 0; i < terminals.Count; ++i) {
			ControlPoints p = new ControlPoints();
			Vector2 A = (i > 0 ? terminals[i - 1] : terminals[i]);
			Vector2 B = terminals[i];
			Vector2 C = (i < terminals.Count - 1 ? terminals[i + 1] : terminals[i]);
			float a = (B - A).magnitude;
			float b = (C - B).magnitude;
			p.left = B - (C - B).normalized * a * Strength;
			p.right = B + (B - A).normalized * b * Strength;

			controlPoints.Add(p);
		}
	}

	private static Vector2 InterpolateSegment(Vector2 a, Vector2 a_cp, Vector2 b_cp, Vector2 b, float t) {
		return Vector2.Lerp(Vector2.Lerp(a, a_cp, t), Vector2.Lerp(b_cp, b, t), t);
	}

	private void CalculateLengths() {
		if(controlPoints == null) {
			CalculateControlPoints();
		}

		lengths = new List<float>();

		for(int i = 0; i < terminals.Count - 1; ++i) {
			Vector2 p0 = terminals[i];
			Vector2 p1 = controlPoints[i].right;
			Vector2 p2 = controlPoints[i + 1].left;
			Vector2 p3 = terminals[i + 1];

			Vector2 currentPoint = terminals[i];

			float distance = 0;
			controlPoints[i].segmentDistances = new List<float>();
			controlPoints[i].segmentDistances.Add(0);
			for(int tIndex = 1; tIndex < SegmentCount; ++tIndex) {
				float t = (float)tIndex / (float)(SegmentCount - 1);
				Vector2 point = InterpolateSegment(p0, p1, p2, p3, t);
				distance += (point - currentPoint).magnitude;
				controlPoints[i].segmentDistances.Add(distance);

				currentPoint = point;
			}
			lengths.Add(distance);
		}
	}
}
