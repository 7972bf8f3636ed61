/*
 * Holds a list of die behaviours, serialized on this component.
 */
using UnityEngine;
using System.Collections.Generic;

public class DiceController : MonoBehaviour {
	public List<DiceBehaviour> dice;
}
