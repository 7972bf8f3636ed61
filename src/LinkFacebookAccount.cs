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
			List<object> list = dictionary["rows"] as List<object>;
			List<object> list2 = dictionary["fields"] as List<object>;
			List<string> fieldNames = list2.ConvertAll<string>((object i) => i.ToString());
			List<UserAccountInfo> list3 = Message.BuildObjects<UserAccountInfo>(fieldNames, list);
			if (list3.Count != 2)
			{
				Debug.LogError("Invalid accounts list received from facebook conflict (" + list3.Count + " accounts in list)");
				return;
			}
			if (list3[0].userLevel == 1)
			{
				new LinkFacebookAccount(FB.AccessToken, list3[1].userId).Send();
			}
			else if (list3[1].userLevel == 1)
			{
				new LinkFacebookAccount(FB.AccessToken, list3[0].userId).Send();
			}
			else
			{
				Zomon.Instance.FacebookAccountInConflict(list3);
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
