/*
 * Represents one chat message and tells whether the local player sent it and whether its API
 * fields were filled in.
 */
using UnityEngine;
using System;

public class IMMessage {
  #region API fields
  public long id;
  public int sender;
  public string content;
  public DateTime date;
  #endregion

	public bool IsFromMe {
		get { return sender == Player.ID; }
	}

	public bool IsValid {
		// Valid only with positive id and sender, non-empty content and a date other than the
		// default DateTime.
		get { return id > 0 && sender > 0 && !String.IsNullOrEmpty(content) && date != default(DateTime); }
	}
}
