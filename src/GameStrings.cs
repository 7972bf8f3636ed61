/*
 * Builds the shared GameStrings instance from server-sent name and value pairs, passing them as a
 * dictionary to Message.BuildObject.
 */
using System.Collections.Generic;

public class GameStrings
{
	public class Variable
	{
		public string variable;
		public object value;
	}

	public static GameStrings Instance;

	#region Variables
	public string specialMap;
	#endregion

	/// <summary>
	/// Dictionary.Add throws on a repeated variable name. Although this is an instance method, it
	/// replaces the static Instance.
	/// </summary>
	public void CreateInstance(List<GameStrings.Variable> variables) {
		Dictionary<string, object> values = new Dictionary<string, object>();
		foreach(GameStrings.Variable v in variables) {
			values.Add(v.variable, v.value);
		}
		Instance = (GameStrings)Message.BuildObject<GameStrings>(values);
	}
}
