/*
 * Links a Facebook access token to the player's account and can name which user to keep. If the
 * server answers with two conflicting accounts and one is still level 1, the request is sent again
 * selecting the other. If neither is level 1, both go to the conflict UI. A reply without
 * "accounts" means the link worked, and a registration event is logged.
 */
using System.Collections.Generic;
using UnityEngine;

public class LinkFacebookAccount : Message
{
	public LinkFacebookAccount(string accessToken, int? userId = null)
	{
		this.name = "link_facebook_account";
		this.parameters["fb_access_token"] = accessToken;
		if (userId.HasValue)
		{
			this.parameters["selected_user"] = userId;
		}
		this.blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (results.ContainsKey("accounts"))
		{
			Dictionary<string, object> dictionary = results["accounts"] as Dictionary<string, object>;
			List<object> rows = dictionary["rows"] as List<object>;
			List<object> fields = dictionary["fields"] as List<object>;
			List<string> fieldNames = fields.ConvertAll<string>((object i) => i.ToString());
			List<UserAccountInfo> accounts = Message.BuildObjects<UserAccountInfo>(fieldNames, rows);
			// Exactly two accounts are expected; any other count is logged and the reply is
			// dropped.
			if (accounts.Count != 2)
			{
				Debug.LogError("Invalid accounts list received from facebook conflict (" + accounts.Count + " accounts in list)");
				return;
			}
			if (accounts[0].userLevel == 1)
			{
				// The resend selects the account that is not level 1; for example, levels 1 and 12
				// select the second account.
				new LinkFacebookAccount(FB.AccessToken, accounts[1].userId).Send();
			}
			else if (accounts[1].userLevel == 1)
			{
				new LinkFacebookAccount(FB.AccessToken, accounts[0].userId).Send();
			}
			else
			{
				Zomon.Instance.FacebookAccountInConflict(accounts);
			}
		}
		else
		{
			Zomon.Instance.FacebookAccountLinked();
			if (FB.IsInitialized)
			{
				FB.AppEvents.LogEvent("fb_mobile_complete_registration", null, null);
			}
		}
	}
}
