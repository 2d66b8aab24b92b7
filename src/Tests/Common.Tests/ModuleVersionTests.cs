/*
 * Unit tests for ModuleVersion: parsing major.minor text with an optional label, the exceptions
 * for missing or malformed input, numeric ordering major first, and equality that ignores the
 * label and accepts null on either side.
 */
using OutfitTool.API1.Dto;

namespace OutfitTool.API1.Tests;

public class ModuleVersionTests
{
    [Fact]
    public void FromStringParsesMajorMinorAndLabel()
    {
        ModuleVersion version = ModuleVersion.FromString("1.2", "beta");

        Assert.Equal("1.2", version.ToString());
        Assert.Equal("1.2 beta", version.FullVersion);
        Assert.Equal("1.2", ModuleVersion.FromString("1.2").FullVersion);
    }

    [Fact]
    public void FromStringRejectsMissingAndMalformedText()
    {
        Assert.Throws<ArgumentException>(() => ModuleVersion.FromString(null));
        Assert.Throws<ArgumentException>(() => ModuleVersion.FromString(""));
        // A lone number has no minor part, so it counts as a malformed format rather than a
        // missing argument.
        Assert.Throws<FormatException>(() => ModuleVersion.FromString("1"));
        Assert.Throws<FormatException>(() => ModuleVersion.FromString("a.b"));
    }

    [Fact]
    public void VersionsCompareByNumbersMajorFirstAndIgnoreLabel()
    {
        // Parts compare as numbers, not text: 10 > 9, although the string "1.10" sorts before
        // "1.9".
        Assert.True(ModuleVersion.FromString("1.10") > ModuleVersion.FromString("1.9"));
        Assert.True(ModuleVersion.FromString("2.0") > ModuleVersion.FromString("1.99"));
        Assert.True(ModuleVersion.FromString("1.9") < ModuleVersion.FromString("1.10"));

        ModuleVersion release = ModuleVersion.FromString("1.2");
        ModuleVersion beta = ModuleVersion.FromString("1.2", "beta");
        Assert.True(release <= beta && release >= beta);
        Assert.True(release == beta);
        Assert.False(release != beta);
        Assert.True(release.Equals(beta));
        Assert.Equal(release.GetHashCode(), beta.GetHashCode());
        Assert.True(release != ModuleVersion.FromString("1.3"));

        // The operators must accept a null on either side without throwing.
        ModuleVersion missing = null;
        Assert.False(release == missing);
        Assert.True(missing != release);
        Assert.True(missing == null);
    }
}
