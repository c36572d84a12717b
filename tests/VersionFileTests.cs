using System;
using MTGALauncher;
using Xunit;

public class VersionFileTests
{
    [Fact]
    public void VersionFileSortsItsVersionsAndParsesTheFileCount()
    {
        VersionFile file = VersionFile.Parse("{\"Versions\": {\"1.0.0.10\": \"a\", \"1.0.0.9\": \"b\", \"0.9.5.1\": \"c\"}, \"FileCount\": \"1234\"}");

        Assert.Equal(new Version("1.0.0.10"), file.Latest);
        // VersionPath runs from oldest to newest.
        Assert.Equal(new[] { new Version("0.9.5.1"), new Version("1.0.0.9"), new Version("1.0.0.10") }, file.VersionPath);
        // FileCount is a JSON string, "1234", parsed into the number 1234.
        Assert.Equal(1234, file.GetFileCount());
    }

    [Fact]
    public void LauncherVersionFileGivesItsVersion()
    {
        LauncherVersionFile file = LauncherVersionFile.Parse("{\"Flavor\": \"Live\", \"Version\": \"2.3.4\"}");

        Assert.Equal(new Version("2.3.4"), file.CurrVersion);
    }
}
