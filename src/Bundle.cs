/// <summary>
/// Shared string constants for the creature, events, boards and battle bundles.
/// </summary>
public class Bundle
{
	public const string CreaturesBase = "zomons/pack-0";
	public const string Events = "events";
	public const string Boards = "boards";
	public const string Battle = "battle";
}
