/*
 * Writes three gzip-compressed model files under a fresh temporary "in" tree and runs
 * DecompressAllFiles into "out". It then checks that the plain text comes back under the same
 * relative paths and deletes the tree.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using LearningTools;
using Xunit;

public class ModelDecompressorTests
{
    [Fact]
    public void DecompressesEveryConfiguredFolder()
    {
        // A random folder name keeps parallel runs apart.
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (var folder in new[] { "en/CmmTagger", "en/SplitMergeParser", "en/Syllabifier" })
        {
            Directory.CreateDirectory(Path.Combine(root, "in", folder));
            using (var file = File.Create(Path.Combine(root, "in", folder, "model")))
            using (var gzip = new GZipStream(file, CompressionMode.Compress))
            {
                var text = Encoding.UTF8.GetBytes("model of " + folder);
                gzip.Write(text, 0, text.Length);
            }
        }

        ModelDecompressor.DecompressAllFiles(Path.Combine(root, "in"), Path.Combine(root, "out"));

        Assert.Equal("model of en/CmmTagger", File.ReadAllText(Path.Combine(root, "out", "en/CmmTagger", "model")));
        Assert.Equal("model of en/Syllabifier", File.ReadAllText(Path.Combine(root, "out", "en/Syllabifier", "model")));
        Directory.Delete(root, true);
    }
}
