/*
 * Copies the rule table file byte for byte into a new gzip-compressed output file, without parsing
 * its lines.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BelviNex
{
    /// <summary>
    /// Writes the hierarchical rule table gzip-compressed (-compress).
    /// </summary>
    class CompressHieroRules
    {
        private GV gv;

        public CompressHieroRules(GV _gv)
        {
            gv = _gv;
        }

        public void ProcessRuleFile(string inFile, string outFile)
        {
            Console.Error.WriteLine("Compressing the rule table ...");
            // File.Create overwrites an existing outFile. Disposing the gzip stream writes its
            // trailer and also closes the created file, since it is not left open.
            using (FileStream input = File.OpenRead(inFile))
            using (GZipStream output = new GZipStream(File.Create(outFile), CompressionMode.Compress))
            {
                input.CopyTo(output);
            }
        }
    }
}
