/*
 * Removes a user from the player's allies on the server, and on success removes every local ally
 * with that user id and notifies the friend list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RemoveAlly : Message {

	private User user;

	public RemoveAlly(User user) {
		// If the user is not an ally, the constructor logs and returns before setting the name,
		// parameters or user field.
		if (Player.Allies.Find(ally => ally.userId == user.userId) == null) {
			Debug.LogError("Attempt to remove from the ally list an user that is not an ally");
			return;
		}
		name = "remove_ally";
		parameters["user"] = user.userId;
		this.user = user;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		Player.Allies.RemoveAll(ally => ally.userId == user.userId);
		Zomon.Instance.PlayerFriendListUpdated();
	}
}
