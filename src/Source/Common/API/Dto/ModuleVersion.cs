/*
 * Holds a module version as a major and a minor number plus an optional display label. Equality,
 * hashing and all six comparison operators look only at major and minor, so "1.2 beta" equals
 * "1.2". The label appears only in FullVersion. FromString builds a version from text such as
 * "0.6".
 */
namespace OutfitTool.API1.Dto;

public class ModuleVersion
{
    public readonly int MajorVersion;

    public readonly int MinorVersion;

    /// <summary>
    /// An empty string means no label, and FullVersion then prints only "major.minor".
    /// </summary>
    private readonly string versionLabel;

    public ModuleVersion(int majorVersion, int minorVersion, string versionLabel = "")
    {
        this.versionLabel = versionLabel;
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
    }

    /// <summary>
    /// Example: 1, 2 and "beta" give "1.2 beta"; with the default empty label the result is "1.2".
    /// </summary>
    public string FullVersion =>
        MajorVersion + "." + MinorVersion + ((versionLabel != "") ? (" " + versionLabel) : "");

    // Создает ModuleVersion из строки формата "0.6"
    public static ModuleVersion FromString(string version, string label = "")
    {
        if (string.IsNullOrEmpty(version))
        {
            throw new ArgumentException("Version string cannot be null or empty", nameof(version));
        }

        // Only the first two dot-separated parts are read, so "1.2.3" becomes 1.2. A bare "1"
        // fails the length check below.
        string[] parts = version.Split('.');
        if (parts.Length < 2)
        {
            throw new FormatException("Version string must be in format 'major.minor'");
        }

        if (
            !int.TryParse(parts[0], out int major)
            || !int.TryParse(parts[1], out int minor)
        )
        {
            throw new FormatException("Version components must be valid integers");
        }

        return new ModuleVersion(major, minor, label);
    }

    /// <summary>
    /// Leaves out the label, unlike FullVersion.
    /// </summary>
    public override string ToString()
    {
        return MajorVersion + "." + MinorVersion;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ModuleVersion other)
            return false;
        return MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion;
    }

    public override int GetHashCode() => HashCode.Combine(MajorVersion, MinorVersion);

    /// <summary>
    /// Folds a version into one integer for ordering: 1.5 becomes 1*10000+5 = 10005 and 0.6 becomes
    /// 6, so 0.6 &lt; 1.5.
    /// </summary>
    private const int VERSION_MULTIPLIER = 10000;

    public static bool operator <(ModuleVersion a, ModuleVersion b) =>
        (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            < (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);

    public static bool operator >(ModuleVersion a, ModuleVersion b) =>
        (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            > (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);

    public static bool operator <=(ModuleVersion a, ModuleVersion b) =>
        (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            <= (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);

    public static bool operator >=(ModuleVersion a, ModuleVersion b) =>
        (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            >= (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);

    /// <summary>
    /// Two nulls are equal and a single null is unequal. Only when both sides are set are the
    /// folded numbers compared, which agrees with Equals.
    /// </summary>
    public static bool operator ==(ModuleVersion a, ModuleVersion b) =>
        a is null || b is null
            ? ReferenceEquals(a, b)
            : (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            == (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);

    public static bool operator !=(ModuleVersion a, ModuleVersion b) =>
        a is null || b is null
            ? !ReferenceEquals(a, b)
            : (a.MajorVersion * VERSION_MULTIPLIER + a.MinorVersion)
            != (b.MajorVersion * VERSION_MULTIPLIER + b.MinorVersion);
}
