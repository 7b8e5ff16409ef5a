using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

public class VersionedBackupNameTests
{
    [Fact]
    public void UpdateName_RoundTripsThroughParse()
    {
        var name = VersionedBackupName.FormatFileName(
            VersionedBackupKind.BeforeUpdate, "202401021530450000", new Version(11, 1, 1, 5001), new Version(11, 1, 1, 5002));

        // Parse is given a path, not just a file name, so only the file name part takes part in
        // parsing.
        Assert.True(VersionedBackupName.TryParse(Path.Combine("backups", name), out var parsed));
        Assert.Equal(VersionedBackupKind.BeforeUpdate, parsed.Kind);
        Assert.Equal(new Version(11, 1, 1, 5001), parsed.FromVersion);
        Assert.Equal(new Version(11, 1, 1, 5002), parsed.ToVersion);
        // Covers holds for the ToVersion and fails for the build after it.
        Assert.True(parsed.Covers(new Version(11, 1, 1, 5002)));
        Assert.False(parsed.Covers(new Version(11, 1, 1, 5003)));
    }

    /// <summary>
    /// Each name breaks one rule: a month out of range, a from-version above the to-version, a zero
    /// version, and no timestamp or kind.
    /// </summary>
    [Theory]
    [InlineData("202413021530450000_CoAFirstStart-11.1.1.5002.zip")] // month 13
    [InlineData("202401021530450000_CoAUpdate-11.1.1.5003-11.1.1.5002.zip")] // from after to
    [InlineData("202401021530450000_CoAFirstStart-0.0.0.0.zip")]
    [InlineData("backup.zip")]
    public void InvalidNames_AreRefused(string fileName)
    {
        Assert.False(VersionedBackupName.TryParse(fileName, out _));
    }

    [Fact]
    public void TryNormalizeVersion_AcceptsLetterSuffix()
    {
        // Surrounding spaces and a trailing non-numeric part are dropped, leaving the four
        // numbers.
        Assert.True(VersionedBackupName.TryNormalizeVersion(" 11.1.1.5002.eu ", out var version));
        Assert.Equal(new Version(11, 1, 1, 5002), version);
    }
}
