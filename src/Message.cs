using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Base class of every server request. A subclass sets the endpoint name and parameters in its
/// constructor, and Send posts them through Zomon's OAuth2Client. Connection failures are retried
/// MaxRetries times before the retry dialog is offered; server errors go to MessageFailed, then to
/// Error, and otherwise to Zomon.ConnectionError. The common "player" block of an answer is applied
/// before Success runs, and MessageSent is raised after it.
/// </summary>
public class Message
{
	public delegate void MessageSentHandler();
	public delegate bool MessageFailedHandler(string error);

	/// <summary>
	/// Data version of the downloaded bundles (set by AssetManager) and the one the server reports
	/// in the player block. ShowScreen sends the player to the Loader scene when they differ.
	/// </summary>
	public static string DataVersion;
	public static string DataVersionInServer;
	/// <summary>
	/// Sent in every OAuth assertion; goodies capped to older clients are skipped.
	/// </summary>
	public const int ClientAPIVersion = 1;

	const int MaxRetries = 3;
	const float RetryDelay = 1f;

	public string name;
	public Dictionary<string, object> parameters = new Dictionary<string, object>();
	/// <summary>
	/// Locks the loading overlay until the answer (or the last failure) arrives.
	/// </summary>
	public bool blockGUI = false;
	/// <summary>
	/// Leaves Player untouched by the "player" block of this answer.
	/// </summary>
	public bool doNotUpdatePlayerData = false;

	/// <summary>
	/// Raised after Success has run.
	/// </summary>
	public event MessageSentHandler MessageSent;
	/// <summary>
	/// Raised first on a server error; a handler returns true when it dealt with the error, which
	/// skips Error and the connection error dialog.
	/// </summary>
	public event MessageFailedHandler MessageFailed;

	int retries;
	bool lockedGUI;

	public Message() {
	}

	/// <summary>
	/// Posts the request. The same instance can be sent again, as the retry dialog does.
	/// </summary>
	public virtual void Send() {
		retries = 0;
		lockedGUI = blockGUI;
		if (lockedGUI) {
			Zomon.LoadingOverlay.LockGUI();
		}
		Call();
	}

	public void Send(MessageSentHandler onSent) {
		MessageSent += onSent;
		Send();
	}

	void Call() {
		Zomon.OAuth2Client.APICall(name, parameters, Received, Failed);
	}

	void UnlockGUI() {
		if (lockedGUI) {
			lockedGUI = false;
			Zomon.LoadingOverlay.UnlockGUI();
		}
	}

	protected virtual void Success(Dictionary<string, object> results, WWW query) {
	}

	/// <summary>
	/// Returns true when the error was dealt with; false lets the connection error dialog show it.
	/// </summary>
	protected virtual bool Error(string error, WWW query) {
		return false;
	}

	IEnumerator Received(Dictionary<string, object> results, WWW query) {
		if (results.ContainsKey("error") && results["error"] != null) {
			ServerError(results["error"].ToString(), query);
			yield break;
		}
		UnlockGUI();

		if (results.ContainsKey("player")) {
			Dictionary<string, object> player = results["player"] as Dictionary<string, object>;
			results.Remove("player");
			if (!doNotUpdatePlayerData && player != null) {
				UpdatePlayer(player);
			}
		}

		Success(results, query);
		if (MessageSent != null) {
			MessageSent();
		}
	}

	/// <summary>
	/// An HTTP status ("404 Not Found", "500 Wrong Response") is a server error; anything else
	/// (refused connection, timeout) is a connection failure and is retried.
	/// </summary>
	IEnumerator Failed(string error, WWW query) {
		if (char.IsDigit(error, 0)) {
			ServerError(error, query);
			yield break;
		}
		if (retries < MaxRetries) {
			retries++;
			Debug.LogWarning(name + " failed (" + error + "), retry " + retries + " of " + MaxRetries);
			yield return new WaitForSeconds(RetryDelay);
			Call();
			yield break;
		}
		Debug.LogWarning(name + " failed (" + error + ") after " + MaxRetries + " retries");
		UnlockGUI();
		Zomon.Instance.ReachedMaxConnectionRetries(this);
	}

	void ServerError(string error, WWW query) {
		UnlockGUI();
		Debug.LogWarning(name + " error: " + error);
		if (MessageFailed != null) {
			foreach (MessageFailedHandler handler in MessageFailed.GetInvocationList()) {
				if (handler(error)) {
					return;
				}
			}
		}
		if (Error(error, query)) {
			return;
		}
		Zomon.Instance.ConnectionError(error);
	}

	/// <summary>
	/// Applies the "player" block; keys absent from it leave the values as they are.
	/// PreviousLevel is left alone, so CheckPlayerLevelUp sees a level change.
	/// </summary>
	static void UpdatePlayer(Dictionary<string, object> player) {
		object value;
		if (player.TryGetValue("name", out value)) Player.Name = value as string;
		if (player.TryGetValue("id", out value)) Player.ID = Convert.ToInt64(value);
		if (player.TryGetValue("level", out value)) Player.Level = Convert.ToInt32(value);
		if (player.TryGetValue("xp", out value)) Player.XP = Convert.ToInt32(value);
		if (player.TryGetValue("next_level_xp", out value)) Player.NextLevelXP = Convert.ToInt32(value);
		if (player.TryGetValue("energy", out value)) Player.Energy = Convert.ToInt32(value);
		if (player.TryGetValue("energy_max", out value)) Player.EnergyMax = Convert.ToInt32(value);
		if (player.TryGetValue("soft_coins", out value)) Player.SoftCoins = Convert.ToInt32(value);
		if (player.TryGetValue("hard_coins", out value)) Player.HardCoins = Convert.ToInt32(value);
		if (player.TryGetValue("pal_coins", out value)) Player.PalCoins = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_coins", out value)) Player.PVPCoins = Convert.ToInt32(value);
		if (player.TryGetValue("coliseum_coins", out value)) Player.ColiseumCoins = Convert.ToInt32(value);
		if (player.TryGetValue("vip", out value)) Player.VIP = Convert.ToInt32(value);
		if (player.TryGetValue("jewels_purchased", out value)) Player.JewelsPurchased = Convert.ToInt32(value);
		if (player.TryGetValue("alerts", out value)) Player.Alerts = Convert.ToInt32(value);
		if (player.TryGetValue("settings", out value)) Player.Settings = Convert.ToInt32(value);
		if (player.TryGetValue("in_tutorial", out value)) Player.InTutorial = Convert.ToBoolean(value);
		if (player.TryGetValue("max_team_cost", out value)) Player.MaxTeamCost = Convert.ToInt32(value);
		if (player.TryGetValue("team_dice_slots", out value)) Player.TeamDiceSlots = Convert.ToInt32(value);
		if (player.TryGetValue("max_allies", out value)) Player.MaxAllies = Convert.ToInt32(value);
		if (player.TryGetValue("max_zomons", out value)) Player.MaxZomons = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_rank", out value)) Player.PVPRank = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_legend_rank", out value)) Player.PVPLegendRank = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_rank_stars", out value)) Player.PVPRankStars = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_energy", out value)) Player.PVPEnergy = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_energy_max", out value)) Player.PVPEnergyMax = Convert.ToInt32(value);
		if (player.TryGetValue("pvp_energy_refill_in", out value)) Player.PVPEnergyRefillTime = DateTime.Now.AddSeconds(Convert.ToDouble(value));
		if (player.TryGetValue("pvp_energy_full_refill_in", out value)) Player.PVPEnergyFullRefillTime = DateTime.Now.AddSeconds(Convert.ToDouble(value));
		if (player.TryGetValue("pvp_season_expires_in", out value)) Player.PVPSeasonExpirationTime = DateTime.Now.AddSeconds(Convert.ToDouble(value));
		if (player.TryGetValue("pvp_season_name", out value)) Player.PVPSeasonName = value as string;
		if (player.TryGetValue("pvp_season_type", out value)) Player.PVPSeasonType = value as string;
		if (player.TryGetValue("maintenance_in", out value)) Player.Maintenance = (value == null) ? (DateTime?)null : DateTime.Now.AddSeconds(Convert.ToDouble(value));
		if (player.TryGetValue("data_version", out value)) DataVersionInServer = value as string;

		Zomon.Instance.PlayerDataUpdated();
	}

	#region Object building

	/// <summary>
	/// Builds a T from a JSON object. Keys match public fields and settable properties
	/// case-insensitively with underscores ignored ("zomon_id" fills zomonId); unknown keys are
	/// ignored and members absent from the data keep their initial values.
	/// </summary>
	public static T BuildObject<T>(Dictionary<string, object> data) {
		return (T)BuildObject(typeof(T), data);
	}

	/// <summary>
	/// Builds one T per row of a table, the values of each row lined up with fields.
	/// </summary>
	public static List<T> BuildObjects<T>(List<string> fields, List<object> rows) {
		return BuildObjects(typeof(T), fields, rows).ConvertAll(o => (T)o);
	}

	/// <summary>
	/// Builds one T per JSON object of the list.
	/// </summary>
	public static List<T> BuildObjects<T>(List<object> objects) {
		return objects.ConvertAll(o => (T)BuildObject(typeof(T), o as Dictionary<string, object>));
	}

	/// <summary>
	/// The wire form of an enum value: the SerializeAs string at its position, the first letter
	/// of its name for SerializeAsSingleLetter, else its name.
	/// </summary>
	public static string Serialize<T>(T value) {
		Type type = value.GetType();
		SerializeAs serializeAs = Attribute.GetCustomAttribute(type, typeof(SerializeAs)) as SerializeAs;
		if (serializeAs != null) {
			return serializeAs.list[Convert.ToInt32(value)];
		}
		if (Attribute.IsDefined(type, typeof(SerializeAsSingleLetter))) {
			return value.ToString().Substring(0, 1);
		}
		return value.ToString();
	}

	static Dictionary<Type, Dictionary<string, MemberInfo>> membersByType = new Dictionary<Type, Dictionary<string, MemberInfo>>();

	static string MemberKey(string name) {
		return name.Replace("_", string.Empty).ToLowerInvariant();
	}

	static Dictionary<string, MemberInfo> Members(Type type) {
		Dictionary<string, MemberInfo> members;
		if (!membersByType.TryGetValue(type, out members)) {
			members = new Dictionary<string, MemberInfo>();
			foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
				if (!field.IsInitOnly && !members.ContainsKey(MemberKey(field.Name))) {
					members[MemberKey(field.Name)] = field;
				}
			}
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
				if (property.GetSetMethod() != null && property.GetIndexParameters().Length == 0 && !members.ContainsKey(MemberKey(property.Name))) {
					members[MemberKey(property.Name)] = property;
				}
			}
			membersByType[type] = members;
		}
		return members;
	}

	static object BuildObject(Type type, Dictionary<string, object> data) {
		object instance = Activator.CreateInstance(type);
		Dictionary<string, MemberInfo> members = Members(type);
		foreach (KeyValuePair<string, object> pair in data) {
			MemberInfo member;
			if (!members.TryGetValue(MemberKey(pair.Key), out member)) {
				continue;
			}
			FieldInfo field = member as FieldInfo;
			Type memberType = (field != null) ? field.FieldType : ((PropertyInfo)member).PropertyType;
			// A null for a plain value type keeps the initial value
			if (pair.Value == null && memberType.IsValueType && Nullable.GetUnderlyingType(memberType) == null) {
				continue;
			}
			object value = ConvertValue(pair.Value, memberType, member);
			if (field != null) {
				field.SetValue(instance, value);
			} else {
				((PropertyInfo)member).SetValue(instance, value, null);
			}
		}
		return instance;
	}

	static List<object> BuildObjects(Type type, List<string> fields, List<object> rows) {
		List<object> objects = new List<object>();
		foreach (object row in rows) {
			List<object> values = row as List<object>;
			Dictionary<string, object> data = new Dictionary<string, object>();
			for (int i = 0; i < fields.Count; i++) {
				data[fields[i]] = values[i];
			}
			objects.Add(BuildObject(type, data));
		}
		return objects;
	}

	static object ConvertValue(object value, Type type, MemberInfo member) {
		if (value == null) {
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}
		Type underlying = Nullable.GetUnderlyingType(type);
		if (underlying != null) {
			type = underlying;
		}

		if (type.IsEnum) {
			return ConvertEnum(value, type);
		}
		if (type == typeof(DateTime)) {
			return ConvertDate(value, member);
		}
		if (type == typeof(Prize) && value is string) {
			return new Prize((string)value);
		}
		if (typeof(MessageComponent).IsAssignableFrom(type) && value is Dictionary<string, object>) {
			MessageComponent component = (MessageComponent)Activator.CreateInstance(type);
			component.Unserialize((Dictionary<string, object>)value);
			return component;
		}
		if (type.IsArray) {
			List<object> items = ConvertList(value, type.GetElementType(), member);
			Array array = Array.CreateInstance(type.GetElementType(), items.Count);
			for (int i = 0; i < items.Count; i++) {
				array.SetValue(items[i], i);
			}
			return array;
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && !type.IsInstanceOfType(value)) {
			IList list = (IList)Activator.CreateInstance(type);
			foreach (object item in ConvertList(value, type.GetGenericArguments()[0], member)) {
				list.Add(item);
			}
			return list;
		}
		if (type.IsInstanceOfType(value)) {
			return value;
		}
		if (value is Dictionary<string, object>) {
			return BuildObject(type, (Dictionary<string, object>)value);
		}
		return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A JSON array, element by element, or a {fields, rows} table of objects.
	/// </summary>
	static List<object> ConvertList(object value, Type elementType, MemberInfo member) {
		Dictionary<string, object> table = value as Dictionary<string, object>;
		if (table != null) {
			List<string> fields = (table["fields"] as List<object>).ConvertAll(i => i.ToString());
			return BuildObjects(elementType, fields, table["rows"] as List<object>);
		}
		return ((List<object>)value).ConvertAll(item => ConvertValue(item, elementType, member));
	}

	static object ConvertEnum(object value, Type type) {
		string text = value as string;
		if (text == null) {
			return Enum.ToObject(type, Convert.ToInt64(value));
		}
		SerializeAs serializeAs = Attribute.GetCustomAttribute(type, typeof(SerializeAs)) as SerializeAs;
		if (serializeAs != null) {
			int index = Array.IndexOf(serializeAs.list, text);
			if (index >= 0) {
				return Enum.ToObject(type, index);
			}
		}
		if (text.Length == 1 && Attribute.IsDefined(type, typeof(SerializeAsSingleLetter))) {
			foreach (string memberName in Enum.GetNames(type)) {
				if (char.ToUpperInvariant(memberName[0]) == char.ToUpperInvariant(text[0])) {
					return Enum.Parse(type, memberName);
				}
			}
		}
		object result;
		if (Enum.TryParse(type, text, true, out result)) {
			return result;
		}
		Debug.LogError("Unknown " + type.Name + " value " + text);
		return Activator.CreateInstance(type);
	}

	/// <summary>
	/// Seconds from now or seconds ago for the SerializeAsSecondsFromNow / SerializeAsSecondsElapsed
	/// fields, else epoch seconds or a date text, as local time.
	/// </summary>
	static DateTime ConvertDate(object value, MemberInfo member) {
		if (Attribute.IsDefined(member, typeof(SerializeAsSecondsFromNow))) {
			return DateTime.Now.AddSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
		}
		if (Attribute.IsDefined(member, typeof(SerializeAsSecondsElapsed))) {
			return DateTime.Now.AddSeconds(-Convert.ToDouble(value, CultureInfo.InvariantCulture));
		}
		if (value is string) {
			return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture).LocalDateTime;
		}
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToDouble(value)).ToLocalTime();
	}

	#endregion
}
