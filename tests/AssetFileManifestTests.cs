/*
 * Writes small manifests to a temporary file and loads them with a priority limit of 25. It checks
 * which entries survive the limit, which inputs load as null, and that saving and reloading keeps
 * the same entries.
 */
using System;
using System.IO;
using MTGALauncher;
using Xunit;

public class AssetFileManifestTests : IDisposable
{
    readonly FileInfo file = new FileInfo(Path.GetTempFileName());

    public void Dispose() => file.Delete();

    /// <summary>
    /// Builds one asset entry in manifest JSON. Only the name and priority vary, and every entry
    /// lists "dep" as its single dependency.
    /// </summary>
    static string Entry(string name, int priority) =>
        "{\"Name\": \"" + name + "\", \"AssetType\": \"Audio\", \"Length\": 10, \"CompressedLength\": 6, \"Priority\": " + priority + ", \"Hash\": \"h\", \"MD5\": \"m\", \"Dependencies\": [\"dep\"]}";

    AssetFileManifest Load(params string[] entries)
    {
        File.WriteAllText(file.FullName, "{\"FormatVersion\": 5, \"Assets\": [" + string.Join(",", entries) + "]}");
        return AssetFileManifest.LoadFromFile(file, 25);
    }

    [Fact]
    public void LoadKeepsOnlyEntriesWithinThePriorityLimit()
    {
        // Priorities 10 and 25 stay and 26 is dropped, so the limit is inclusive. The keys are
        // expected in name order, not in file order.
        AssetFileManifest manifest = Load(Entry("low", 10), Entry("limit", 25), Entry("high", 26));

        Assert.Equal(new[] { "limit", "low" }, manifest.AssetFileInfoByName.Keys);
    }

    [Fact]
    public void LoadGivesNullForAnUnreadableFileOrARepeatedName()
    {
        // A name that appears twice in one manifest makes the whole load return null rather than
        // keeping either entry.
        Assert.Null(Load(Entry("same", 1), Entry("same", 2)));

        File.WriteAllText(file.FullName, "not a manifest");
        Assert.Null(AssetFileManifest.LoadFromFile(file, 25));
    }

    [Fact]
    public void SerializedManifestLoadsBackTheSameEntries()
    {
        AssetFileManifest manifest = Load(Entry("a", 1), Entry("b", 2));

        manifest.SerializeToFile(file);
        AssetFileManifest loaded = AssetFileManifest.LoadFromFile(file, 25);

        Assert.Equal(manifest.ToString(), loaded.ToString());
        // ToString is compared for the whole manifest, and Dependencies is checked separately so
        // the list is known to survive the round trip.
        Assert.Equal(new[] { "dep" }, loaded.AssetFileInfoByName["b"].Dependencies);
    }
}
