/*
 * Records the build's version history as pairs of a label and an integer code, with the codes
 * rising by one from 0 in release order. Each instance fills its history list from the static
 * known versions and ends it with its own current entry. That entry is built separately with the
 * same label and code as Version_2_0_3.
 */
using System.Collections;

public class TrackedBundleVersion
{
    public ArrayList history = new ArrayList();
    /// <summary>
    /// Changing the build version means updating both this entry and the static list below.
    /// </summary>
    public TrackedBundleVersionInfo current = new TrackedBundleVersionInfo("2.0.3", 7);

    public static readonly string bundleIdentifier = "com.vellalin.zomon";
    
    //
    // Known versions
    //
    public static readonly TrackedBundleVersionInfo Version_1_0 = new TrackedBundleVersionInfo("1.0", 0);
    public static readonly TrackedBundleVersionInfo Version_1_8_0 = new TrackedBundleVersionInfo("1.8.0", 1);
    public static readonly TrackedBundleVersionInfo Version_1_8_1 = new TrackedBundleVersionInfo("1.8.1", 2);
    public static readonly TrackedBundleVersionInfo Version_1_9_0 = new TrackedBundleVersionInfo("1.9.0", 3);
    public static readonly TrackedBundleVersionInfo Version_2_0_0 = new TrackedBundleVersionInfo("2.0.0", 4);
    public static readonly TrackedBundleVersionInfo Version_2_0_1 = new TrackedBundleVersionInfo("2.0.1", 5);
    public static readonly TrackedBundleVersionInfo Version_2_0_2 = new TrackedBundleVersionInfo("2.0.2", 6);
    public static readonly TrackedBundleVersionInfo Version_2_0_3 = new TrackedBundleVersionInfo("2.0.3", 7); // This build

    /// <summary>
    /// The history list is an untyped ArrayList, so readers must cast its elements to
    /// TrackedBundleVersionInfo.
    /// </summary>
    public TrackedBundleVersion()
    {
        history.Add(Version_1_0);
        history.Add(Version_1_8_0);
        history.Add(Version_1_8_1);
        history.Add(Version_1_9_0);
        history.Add(Version_2_0_0);
        history.Add(Version_2_0_1);
        history.Add(Version_2_0_2);
        history.Add(current);
    }
}
