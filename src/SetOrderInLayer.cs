/*
 * Applies renderOrder, and the sorting layer if one is named, to the Renderer at Start. Update
 * reapplies only the order, and only when it differs from the last value applied.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetOrderInLayer : MonoBehaviour {

	public int renderOrder;
	public string layer;
	
	int assigned;
	
	void Start () {
		GetComponent<Renderer>().sortingOrder = assigned = renderOrder;
	
		if(!string.IsNullOrEmpty(layer))
			GetComponent<Renderer>().sortingLayerName = layer;
	}
	
	void Update () {
		if(renderOrder != assigned)
			GetComponent<Renderer>().sortingOrder = assigned = renderOrder;
	}
}
