/*
 * Registers a push token for the device, sent either as a string or as bytes turned into text,
 * together with an os value taken from the running platform.
 */
using System;
using UnityEngine;

public class RegisterDevice : Message {
	public RegisterDevice (byte[] token) {
		name = "register_device";
		// BitConverter.ToString writes bytes as uppercase hex pairs joined by hyphens, e.g. bytes
		// 0x0A and 0xFF give 0A-FF.
		parameters["device_token"] = BitConverter.ToString(token);
		FillOSParameter();
	}

	public RegisterDevice (string token) {
		name = "register_device";
		parameters["device_token"] = token;
		FillOSParameter();
	}

	private void FillOSParameter() {
		switch (Application.platform) {
		case RuntimePlatform.Android: parameters["os"] = "android"; break;
		case RuntimePlatform.IPhonePlayer: parameters["os"] = "ios"; break;
		// Other platforms log an error and leave the os parameter unset.
		default: 
			Debug.LogError("Operating system not supported: " + Application.platform);
			return; 
		}
	}
}
