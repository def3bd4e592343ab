using System;
using System.IO;

// Where the tests find the repository (its models and corpora), and the small files they write.
static class TestFiles
{
    // tests/bin/Debug is where the test DLL was built (CodeBase: not its shadow copy)
    public static readonly string Root = Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(new Uri(typeof(TestFiles).Assembly.CodeBase).LocalPath), "..", "..", ".."));
    /// <summary>
    /// The models folder at the repository root.
    /// </summary>
    public static readonly string ModelDir = Path.Combine(Root, "models");

    public static string NewFile(params string[] lines)
    {
        // GetTempFileName creates a unique empty file; the lines overwrite it, and deleting it is
        // the caller's job.
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        return file;
    }
}
