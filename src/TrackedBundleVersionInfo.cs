/// <summary>
/// Pairs a version string with an integer code. Both the implicit string conversion and ToString
/// return only the version string.
/// </summary>
public class TrackedBundleVersionInfo
{
    public string version;
    public int code;

    public TrackedBundleVersionInfo(string version, int code)
    {
        this.version = version;
        this.code = code;
    }

    public static implicit operator string(TrackedBundleVersionInfo info)
    {
        return info.version;
    }

    public override string ToString()
    {
        return version;
    }
}
