/*
 * Gives FileDecompressor a temporary file of plain text. Decompress is expected to report an error
 * and leave no target file, so a failed unpack leaves no partial output.
 */
using System.IO;
using MTGALauncher;
using Xunit;

public class FileDecompressorTests
{
    [Fact]
    public void DecompressingAFileThatIsNotGzipGivesAnErrorAndNoTarget()
    {
        string source = Path.GetTempFileName();
        string target = source + ".out";
        File.WriteAllText(source, "this is not gzip data");

        FileDecompressor.DecompressResult result = new FileDecompressor(source, target).Decompress();

        Assert.NotNull(result.Error);
        Assert.False(File.Exists(target));
        File.Delete(source);
    }
}
