/// <summary>
/// SkillFX.cs
/// Single effect of a skill use
/// </summary>
public class SkillFX
{
    public long skillUseId;
    public string effect;
    public string image;
    public string color;
    public SourceZomon[] zomons;
    public string[] textOverlays;
    public int turns;
    public bool permanent;
    public bool disable;
    public float duration;
    public float magnitude;

    /// <summary>
    /// Effect "heal", image "plus", zomons [PLAYER_LEADER], duration 2 and permanent give "heal
    /// plus (PLAYER_LEADER) for 2s [PERMANENT]". A null zomons array drops the parentheses, and
    /// color, turns, overlays and magnitude are never shown.
    /// </summary>
    public override string ToString()
    {
        return string.Format("{0} {1}{2} for {3}s{4}", effect, image, zomons != null ? " (" + string.Join(", ", System.Array.ConvertAll(zomons, z => z.ToString())) + ")" : string.Empty, duration, permanent ? " [PERMANENT]" : string.Empty);
    }
}
