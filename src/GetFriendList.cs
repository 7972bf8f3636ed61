/*
 * Requests the player's allies, friends and ally requests, parses each table into a User list
 * tagged with its type, and stores them on Player together with the search code and the ally
 * limit. The static inProcess flag is set on Send and cleared on both success and error.
 * lastUpdateTime records when either outcome happened, so callers can see that a request is
 * running and how fresh the lists are.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GetFriendList : Message
{
	public GetFriendList()
	{
		name = "get_friend_list";
	}

    public static DateTime lastUpdateTime;
    public static bool inProcess = false;

    public override void Send()
    {
        inProcess = true;
        base.Send();
    }

    /// <summary>
    /// Expects a table holding parallel fields and rows lists; values in each row are matched to
    /// field names by position.
    /// </summary>
    private List<User> ParseUsersList(object o)
    {
        Dictionary<string, object> friends = o as Dictionary<string, object>;

        List<object> rows = friends["rows"] as List<object>;
        List<object> fields = friends["fields"] as List<object>;

        List<string> fieldNames = fields.ConvertAll<string>(
        delegate(object i)
        {
          return i.ToString();
        }
        );

        return BuildObjects<User>(fieldNames, rows);
    }

    /// <summary>
    /// A failure still updates lastUpdateTime, so the time marks the last attempt rather than the
    /// last success.
    /// </summary>
    protected override bool Error(string error, WWW query) {
        inProcess = false;
        lastUpdateTime = DateTime.Now;
        return base.Error(error, query);
    }

    protected override void Success(Dictionary<string, object> results, WWW query)
    {
        inProcess = false;
        lastUpdateTime = DateTime.Now;

        if (results.ContainsKey("user_search_code"))
        {
            Player.SearchCode = results["user_search_code"].ToString();
        }

        if (results.ContainsKey("max_allies"))
        {
            // An unparseable max_allies sets Player.MaxAllies to 0.
            Int32.TryParse(results["max_allies"].ToString(), out Player.MaxAllies);
        }

        // Each list is replaced only when its key is present; a missing key keeps the old list.
        if (results.ContainsKey("allies"))
        {
            Player.Allies = ParseUsersList(results["allies"]);
            Player.Allies.ForEach(delegate(User obj)
            {
                obj.playerType = User.Type.ALLY;
            });
        }

        if (results.ContainsKey("facebook_friends"))
        {
            Player.Friends = ParseUsersList(results["facebook_friends"]);
            Player.Friends.ForEach(delegate(User obj)
            {
                obj.playerType = User.Type.FRIEND;
            });
        }

        if (results.ContainsKey("ally_requests"))
        {
            Player.AllyRequests = ParseUsersList(results["ally_requests"]);
            Player.AllyRequests.ForEach(delegate(User obj)
            {
                obj.playerType = User.Type.USER;
            });
        }

        Zomon.Instance.PlayerFriendListUpdated();
	}

}
