/// <summary>
/// Evolution stages of runes.
/// </summary>
public static class Evolution
{
	public const int Ultimate = 2;
}
