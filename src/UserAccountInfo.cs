/*
 * Holds one user's id, name, level and inventory as public fields.
 */
using UnityEngine;

public class UserAccountInfo {
	public int userId;
	public string userName;
	public int userLevel;
	/// <summary>
	/// Starts null, so check before use.
	/// </summary>
	public User.Inventory inventory = null;
}
