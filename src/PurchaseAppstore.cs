/*
 * Declares an App Store purchase message whose constructor sets no name or parameters.
 */
using UnityEngine;

public class PurchaseAppstore : Message {

	public PurchaseAppstore () {

	}

}
