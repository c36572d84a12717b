/*
 * Checks that after Populate, MTGALoc returns English text for a known key and wraps an unknown
 * key as <#key>. It also checks that GetSafeVersionString turns an editor version into a Dev_Build
 * name with underscores.
 */
using MTGALauncher;
using Xunit;

public class StringsTests
{
    [Fact]
    public void PopulatedStringsAreEnglishByDefaultAndUnknownKeysAreMarked()
    {
        MTGALoc.Populate();

        Assert.Equal("Exit", MTGALoc.GetString("ExitButton"));
        Assert.Equal("<#NoSuchKey>", MTGALoc.GetString("NoSuchKey"));
    }

    [Fact]
    public void EditorVersionGivesADevBuildEndpointName()
    {
        Assert.Equal("Dev_Build_1_2", Utilities.GetSafeVersionString("Editor (1.2)"));
    }
}
