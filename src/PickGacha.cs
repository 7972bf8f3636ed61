/*
 * Sends a gacha pick for a machine id; Error logs a warning and returns true for errors starting
 * with 404, and returns false for any other error.
 */
using System;
using UnityEngine;

public class PickGacha : Message {
	public PickGacha(int machine){
		name = "pick_gacha";
		parameters["machine"] = machine;
	}

	protected override bool Error(string error, WWW query)
	{
		if (error.StartsWith("404")) {
			Debug.LogWarning("PickGacha message not supported (old server version?)");
			return true;
		}

		return false;
	}
}
