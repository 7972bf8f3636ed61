using UnityEngine;

/// <summary>
/// SkillInfo.cs
/// Wrapper for Skill-like things in combat (or sometimes when idle in-battle)
/// </summary>
public class SkillInfo
{
    // Info
    public SourceZomon sourceZomon;
    public SkillType type;
    public SkillFX[] fx = new SkillFX[] { };

    public override string ToString()
    {
        string ret = "\n";
        foreach (SkillFX fxs in fx)
        {
            ret += "- " + fxs.ToString() + "\n";
        }
        return string.Format("{0} type {1}: {2} skills{3}", sourceZomon, type, fx.Length, ret.Substring(0,ret.Length-1));
    }
}
