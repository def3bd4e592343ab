/*
 * Gunzips files from configured subfolders of an input directory into matching subfolders of an
 * output directory. DecompressAllFiles takes each folder name from Settings and passes the input
 * and output paths to DecompressFiles. DecompressFiles expands every top-level file into a file
 * with the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LearningTools
{
    public class ModelDecompressor
    {
        public static void DecompressAllFiles(string inputDir, string outputDir)
        {
            foreach (var kvp in Settings.Instance.Decompressions)
            {
                // Only the setting value is used, as the folder name on both sides; the key is
                // ignored.
                DecompressFiles(Path.Combine(inputDir, kvp.Value), Path.Combine(outputDir, kvp.Value));
            }
        }

        private static void DecompressFiles(string inputDir, string outputDir)
        {
            var source = new DirectoryInfo(inputDir);
            var output = new DirectoryInfo(outputDir);
            if (!Directory.Exists(output.FullName))
            {
                Directory.CreateDirectory(output.FullName);
            }

            // Not recursive: files in nested folders are skipped.
            foreach (var fi in source.GetFiles()) // Dir with data
            {
                using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    using (GZipStream origin = new GZipStream(fs, CompressionMode.Decompress, false))
                    {
                        // FileMode.Create overwrites any existing output file with the same name.
                        using (FileStream destination = new FileStream(Path.Combine(output.FullName, fi.Name), FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            origin.CopyTo(destination);
                        }
                    }
                }
            }
        }
    }
}
