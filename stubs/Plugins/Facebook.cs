// Stand-in for the Facebook SDK for Unity (the older API: FB and FBResult in the global namespace,
// HttpMethod and the delegate types in namespace Facebook). Nothing leaves this machine: Init calls
// back at once, Login signs in a local test identity whose access token is a setting, and API answers
// the friends and permissions queries from settings.
// Settings: FB.TestToken (default: environment variable FB_TEST_TOKEN; no token = Login fails) and
// FB.TestFriends (default: environment variable FB_TEST_FRIENDS, e.g. "id1:Name One,id2:Name Two").
using System;
using System.Collections.Generic;
using Facebook;
using MiniJSON;

namespace Facebook {
	public enum HttpMethod { GET }

	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isUnityShown);
	public delegate void FacebookDelegate(FBResult result);
}

public class FBResult {
	internal FBResult(string text, string error) {
		Text = text;
		Error = error;
	}

	public string Text { get; private set; }
	public string Error { get; private set; }
}

public static class FB {
	public static string TestToken { get; set; } = Environment.GetEnvironmentVariable("FB_TEST_TOKEN");
	public static string TestFriends { get; set; } = Environment.GetEnvironmentVariable("FB_TEST_FRIENDS");

	public static bool IsInitialized { get; private set; }
	public static bool IsLoggedIn { get { return AccessToken != null; } }
	public static string AccessToken { get; private set; }
	public static DateTime AccessTokenExpiresAt { get; private set; }
	public static int ActivateAppCount { get; private set; }

	static string grantedScope;

	public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null) {
		IsInitialized = true;
		onInitComplete();
	}

	public static void ActivateApp() {
		ActivateAppCount++;
	}

	/// <summary>
	/// Unlike the real SDK, which shows Facebook's login and gets the token and granted permissions
	/// from Facebook, this shows nothing, grants all of scope as asked and fixes the expiry at 60
	/// days from now.
	/// </summary>
	public static void Login(string scope, FacebookDelegate callback) {
		if (string.IsNullOrEmpty(TestToken)) {
			callback(new FBResult(null, "No Facebook test identity: set FB_TEST_TOKEN (or FB.TestToken)"));
			return;
		}
		AccessToken = TestToken;
		AccessTokenExpiresAt = DateTime.UtcNow.AddDays(60);
		grantedScope = scope;
		callback(new FBResult(Json.Serialize(new Dictionary<string, object> {
			{ "access_token", AccessToken },
			{ "granted_scopes", scope }
		}), null));
	}

	public static void Logout() {
		AccessToken = null;
		AccessTokenExpiresAt = default(DateTime);
		grantedScope = null;
	}

	/// <summary>
	/// The real FB.API sends the query to the Graph API; here the method, form data and text after
	/// '?' are ignored, and any path other than the two below gives an error.
	/// </summary>
	public static void API(string query, HttpMethod method, FacebookDelegate callback, Dictionary<string, string> formData = null) {
		if (!IsLoggedIn) {
			callback(new FBResult(null, "Not logged in to Facebook"));
			return;
		}
		string path = query.Split('?')[0];
		List<object> data = new List<object>();
		if (path == "/me/friends") {
			foreach (string entry in (TestFriends ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
				string[] idAndName = entry.Split(':', 2, StringSplitOptions.TrimEntries);
				data.Add(new Dictionary<string, object> {
					{ "id", idAndName[0] },
					{ "name", idAndName.Length > 1 ? idAndName[1] : "" }
				});
			}
			callback(new FBResult(Json.Serialize(new Dictionary<string, object> {
				{ "data", data },
				{ "summary", new Dictionary<string, object> { { "total_count", data.Count } } }
			}), null));
		} else if (path == "/me/permissions") {
			foreach (string permission in (grantedScope ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
				data.Add(new Dictionary<string, object> { { "permission", permission }, { "status", "granted" } });
			}
			callback(new FBResult(Json.Serialize(new Dictionary<string, object> { { "data", data } }), null));
		} else {
			callback(new FBResult(null, "Unsupported query " + query));
		}
	}

	public static class AppEvents {
		public record LoggedEvent(string Name, float? ValueToSum, Dictionary<string, object> Parameters);
		public record LoggedPurchase(float Amount, string Currency);

		public static readonly List<LoggedEvent> Events = new List<LoggedEvent>();
		public static readonly List<LoggedPurchase> Purchases = new List<LoggedPurchase>();

		public static void LogEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null) {
			Events.Add(new LoggedEvent(logEvent, valueToSum, parameters));
		}

		public static void LogPurchase(float amount, string currency) {
			Purchases.Add(new LoggedPurchase(amount, currency));
		}
	}
}
