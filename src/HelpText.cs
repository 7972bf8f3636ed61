/*
 * Stores help topics from the API, each a title, subtitle and content lines, in one static list.
 */
using System.Collections.Generic;

public class HelpText
{
	public static List<HelpText> List = new List<HelpText>();

	#region Fields from API
	public string title;
	public string subtitle;
	public string[] contents;
	#endregion
}
