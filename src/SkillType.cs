/// <summary>
/// Two skill kinds, NORMAL_ATTACK and ACTIVE, with default values 0 and 1.
/// </summary>
public enum SkillType
{
	NORMAL_ATTACK,
	ACTIVE,
}
