using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics; // Process
using Common.Utils;

namespace Common.IO
{
    public class FileMisc
    {
        // Note that if bFatal is false, this function may return null
        public static string FindLatestVersion(string path, string filename, string tgt)
        {
            // bFatal defaults to true, so this overload throws instead of returning null.
            return FileMisc.FindLatestVersion(path, filename, tgt, true);
        }

        public static string FindLatestVersion(string path, string filename, string tgt, bool bFatal)
        {
            // filename is something like "lm.1157872344.mt_bin.restored-mkn"
            // tgt = "lm" or "dict"
            string[] toks = filename.Split('.');
            // Example: filename "lm.1157872344.mt_bin.restored-mkn" with tgt "lm" gives iToks 1,
            // prefix "lm.1157872344." and postfix "mt_bin.restored-mkn". A file
            // "lm.1157872344.5.mt_bin.restored-mkn" then yields version 5.
            int iToks = 2; // by default modelname.num.* extension

            // unless the prefix given doesn't include the prog name
            if (toks.Length >= 1 && String.Compare(toks[0], tgt, true) == 0)
                iToks = 1;

            string prefix = String.Join(".", toks, 0, iToks + 1);

            // check if the next token is a number.  If it is, it
            // becomes part of the model name
            int it;
            // The prefix is already fixed at this point, so a numeric token here goes into neither
            // prefix nor postfix. It becomes the version slot matched by the wildcard. Example:
            // "lm.123.7.bin" searches "lm.123.*bin".
            if (iToks + 1 < toks.Length && Int32.TryParse(toks[iToks + 1], out it))
                iToks += 1;

            string postfix = iToks + 1 < toks.Length ? String.Join(".", toks, iToks + 1, toks.Length - iToks - 1) : String.Empty;
            int nMaxVersion = Int32.MinValue;
            string sMatchingFile = null;
            prefix = prefix.ToLowerInvariant() + ".";
            postfix = postfix.ToLowerInvariant();

            foreach (string file in Directory.GetFiles(path, String.Format("{0}*{1}", prefix, postfix)))
            {
                // Replace removes every occurrence of prefix and postfix, not just the leading and
                // trailing ones.
                string sVer = Path.GetFileName(file).ToLowerInvariant().Replace(prefix, "").Replace(postfix, "");
                int nCurrVersion = -1;
                // A file with no inserted version leaves at most one character and gets version
                // -1. It still beats Int32.MinValue, so an unversioned file is returned when
                // nothing else matches.
                if (sVer.Length > 1) // version was inserted
                {
                    sVer = sVer.Substring(0, sVer.Length - 1); // remove "." at the end
                    if (!Int32.TryParse(sVer, out nCurrVersion))
                    {
                        nCurrVersion = -1;
                    }
                }

                // The comparison is strict, so among equal versions the first file from GetFiles
                // wins.
                if (nCurrVersion > nMaxVersion)
                {
                    nMaxVersion = nCurrVersion;
                    sMatchingFile = file;
                }
            }

            if (sMatchingFile == null)
            {
                if (bFatal)
                {
                    throw new Exception(String.Format("Can't find the latest model for {0} under {1}", filename, path));
                }
            }

            return sMatchingFile;
        }

        /// <summary>
        /// A file that is not gzipped is first checked for a BOM. Otherwise the first line is read
        /// with the preferred encoding. If the keyword is missing, or reading fails, the result is
        /// flipped to the other of UTF8 and Unicode. Any preferred encoding other than UTF8 flips
        /// to UTF8.
        /// </summary>
        public static System.Text.Encoding FindEncoding(string sFilename, System.Text.Encoding preferred, string keyword, bool forceGz)
        {
            // if it's gzipped or forceGz is true, use the preferred encoding and try reading the first two chars
            // if it's not gzipped, we can directly use Encoding.Detect.

            bool bIsGz = (forceGz || System.IO.Path.GetExtension(sFilename) == ".gz");

            if (!bIsGz)
            {
                if (Common.Text.FileTest.IsUnicode(sFilename))
                    return Encoding.Unicode;
                if (Common.Text.FileTest.IsUTF8(sFilename))
                    return Encoding.UTF8;
            }

            Encoding e = preferred;
            // Detect the encoding from the 1st line in the input file
            // if its actually in a different encoding, return the reverse
            StreamReader sr = bIsGz ? GZHelper.OpenReader(sFilename, e) : RetryFile.Default.OpenText(sFilename, e, false);

            // Exceptions while opening the reader are raised before this try and propagate to the
            // caller.
            try
            {
                // Must not have a BOM in sr, so need to read the first line while using preferred encoding
                string sFirstLine = sr.ReadLine();

                string snippet = sFirstLine;

                // An empty file keeps the preferred encoding.
                if (sFirstLine != null)
                {
                    // make sure it contains the keyword
                    if (!String.IsNullOrEmpty(keyword) && !snippet.Contains(keyword))
                        e = (e == Encoding.UTF8) ? Encoding.Unicode : Encoding.UTF8;
                }
            }
            catch (Exception)
            {
                e = (e == Encoding.UTF8) ? Encoding.Unicode : Encoding.UTF8;
            }

            sr.Dispose();

            return e;

        }

        // line count in a text file
        public static long LineCount(string sFile, System.Text.Encoding e)
        {
            long ret = 0;
            using (System.IO.StreamReader sr = GZHelper.OpenReaderMaybeGZ(sFile, e))
            {
                while (sr.ReadLine() != null)
                {
                    ret++;
                }
            }
            return ret;
        }

        // Get the number of references in a wcrf file by calculating (number of lines in refFile)/(number of lines in srcFile)
        public static int GetRefCount(string srcFilePath, string refFilePath, Encoding e)
        {
            // Example: 100 source lines and 400 reference lines give 4. Both files are read in
            // full.
            long iSourceCount = LineCount(srcFilePath, e);
            long iRefCount = LineCount(refFilePath, e);

            if (iSourceCount == 0)
            {
                throw new System.IO.InvalidDataException(
                    String.Format("The source file '{0}' is empty.", srcFilePath));
            }

            if ((iRefCount % iSourceCount) != 0)
            {
                throw new System.IO.InvalidDataException(
                    String.Format("The number of lines in the reference file '{0}' ({1}) is not a multiple of the number of lines in the source file '{2}' ({3}).",
                        refFilePath, iRefCount, srcFilePath, iSourceCount));
            }

            return (int)(iRefCount / iSourceCount);
        }

        /// <summary>
        /// Returns false on any exception. Logging happens only after a successful delete.
        /// </summary>
        public static bool DeleteIgnoreError(string file)
        {
            bool ret = true;

            try
            {
                System.IO.File.Delete(file);
                Logger.WriteLine("{0} deleted", file);
            }
            catch(Exception)
            {
                ret = false;
            }

            return ret;
        }

        public static bool RemoveDirectoryIgnoreError(string d)
        {
            try
            {
                System.IO.Directory.Delete(d, true);
                Logger.WriteLine("removed recursively: {0}", d);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static Dictionary<string, string> LoadDict(string sFilename)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (string line in Common.IO.FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
            {
                string[] toks = line.Split('\t');

                if (toks.Length != 2)
                {
                    throw new Exception(
                        String.Format("Wrong number of toks. Expected 2 tab-seperated values: {0}", line));
                }

                dict[toks[0]] = toks[1];
            }

            return dict;
        }

        /// <summary>
        /// The match ignores case; anything other than utf8 or unicode throws.
        /// </summary>
        public static Encoding ParseEncoding(string str)
        {
            if (str.ToLower() == "utf8")
                return Encoding.UTF8;
            else if (str.ToLower() == "unicode")
                return Encoding.Unicode;
            else
                throw new Exception(string.Format("Unknown encoding {0}", str));
        }

        /// <summary>
        /// "out.txt" becomes "out.tmp.txt", and "out" becomes "out.tmp".
        /// </summary>
        public static string File2TmpFilename(string sOutFile)
        {
            string ext = System.IO.Path.GetExtension(sOutFile);
            return sOutFile.Substring(0, sOutFile.Length - ext.Length) + ".tmp" + ext;
        }

        /// <summary>
        /// Find the first file from pathsArg matching the provided path.  The search prefers
        /// exact filename matches in a path, backing off to partial filename matches.  The process
        /// is done in three steps:
        ///
        ///  - If the argument path is rooted, check for an exact match of it with a valid file.
        ///    If no exact match exists, refine a new search path using the file's parent as is
        ///    now the preferred search path and the base name of the file as the search filename.
        ///  - Check the collection of paths in their order, first pass for exact filename match for path + filename, returning the match if it's found.
        ///  - Repeat the check, but this time do the search using wildcards (see MSDN documentation for Directory.GetFiles()).
        /// </summary>
        public static string FindPathToFile(ICollection<string> paths, string file)
        {
            return FindPathToFile(paths, file, false);
        }

        static List<string> sDefaultFileSearchPaths = null;
        static object sSearchPathLock = new object();

        /// <summary>
        /// The list is built once under the lock, and the same instance is returned each time. Only
        /// RelativeSearchPath is checked for duplicates.
        /// </summary>
        static List<string> DefaultFileSearchPaths
        {
            get
            {
                // 1. Current working dir
                // 2. Exe dir
                // 3. Entry assembly dir
                // 4. AppDomain.CurrentDomain.RelativeSearchPath;
                lock (sSearchPathLock)
                {
                    if (null == FileMisc.sDefaultFileSearchPaths)
                    {
                        List<string> rgsTmp = new List<string>();
                        string sTmp = Directory.GetCurrentDirectory();
                        rgsTmp.Add(sTmp);
                        sTmp = Process.GetCurrentProcess().MainModule.FileName;
                        rgsTmp.Add(Path.GetDirectoryName(sTmp));
                        sTmp = System.Reflection.Assembly.GetAssembly(typeof(FileMisc)).Location;
                        rgsTmp.Add(Path.GetDirectoryName(sTmp));
                        sTmp = AppDomain.CurrentDomain.RelativeSearchPath;
                        if (!string.IsNullOrEmpty(sTmp))
                        {
                            if (!rgsTmp.Contains(sTmp))
                            {
                                rgsTmp.Add(sTmp);
                            }
                        }

                        sDefaultFileSearchPaths = rgsTmp;
                    }

                    return sDefaultFileSearchPaths;
                }
            }
        }

        public static string FindPathToFile(ICollection<string> pathsArg, string file, bool isPartialFilenameMatchOK)
        {
            string filePath = null;
            bool fFound = false;

            // Search-path copy for internal use.
            List<string> paths = new List<string>();
            if (null != pathsArg)
            {
                paths.AddRange(pathsArg);
            }
            // Defaults go after the caller's paths, so the caller's paths are searched first.
            paths.AddRange(FileMisc.DefaultFileSearchPaths);

            // New style search
            if (Path.IsPathRooted(file))
            {

                if (File.Exists(file))
                {
                    // fully specified path
                    // no need to update the path since we aren't actually going to search.
                    filePath = new FileInfo(file).FullName;
                    fFound = true;
                }
                else
                {
                    // No file at the specified path; update search
                    paths.Insert(0, Path.GetDirectoryName(file));
                    file = Path.GetFileName(file);
                }
            }

            // First pass: Looking for exact string match of Path + Filename.
            if (!fFound)
            {
                foreach (string path in paths)
                {
                    filePath = Path.Combine(path, file);

                    if (File.Exists(filePath))
                    {
                        fFound = true;
                        break;
                    }
                }
            }

            // Second pass: find partial match: Path + Filename + "*"
            if (!fFound)
            {
                if (isPartialFilenameMatchOK)
                {
                    foreach (string path in paths)
                    {
                        if (Directory.Exists(path))
                        {
                            string filepattern = Path.Combine(path, file) + "*";

                            try
                            {
                                var matches = Directory.GetFiles(
                                    Path.GetDirectoryName(filepattern),
                                    Path.GetFileName(filepattern));

                                if (matches.Length > 0)
                                {
                                    // The returned path is the requested name, not the name of the
                                    // file that matched the pattern.
                                    filePath = Path.Combine(path, file);
                                    fFound = true;
                                    break;
                                }
                            }
                            catch (ArgumentException e)
                            {
                                throw new ArgumentException(
                                    "Invalid path while searching for partial filename match for '" 
                                    + file + "' in: " + string.Join(", ", pathsArg), e);
                            }
                        }
                    }
                }
            }

            if (fFound)
            {
                Logger.WriteLine("File({0}, found at {1}", file, filePath);
                return filePath;
            }
            else
            {
                string sTemp = string.Join(" ", paths.ToArray());
                throw new System.IO.FileNotFoundException(string.Format("File({0}) not found in any of the following paths {1}", file, sTemp));
            }
        }

        static char[] _wildcardChars = new char[] { '*', '?' };

        /// <summary>
        /// Only the file-name part is tested, so a wildcard in a directory part returns false.
        /// </summary>
        public static bool IsWildCardPath(string path)
        {
            // There is no support for escaping wildcard chars in paths, at least
            // not in the APIs we are using, that I could find, so we'll simply
            // check for the presence of the chars in the file name part of the path
            if (Path.GetFileName(path).IndexOfAny(_wildcardChars) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read-only flags are cleared first so the deletes below can succeed. All errors are
        /// ignored, and dir itself is kept.
        /// </summary>
        public static void CleanDirectory(string dir)
        {
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                }
                catch
                {
                }
            }
            foreach (string subDir in Directory.GetDirectories(dir))
            {
                RemoveDirectoryIgnoreError(subDir);
            }
            foreach (string file in Directory.GetFiles(dir))
            {
                DeleteIgnoreError(file);
            }
        }

        /// <summary>
        /// returns empty string when error
        /// </summary>
        /// <param name="buildDropPath">Root path of build drop</param>
        /// <param name="fLiveTraining">True when LT</param>
        public static string GetBuildDropVersion(string buildDropPath, string branchName, bool fLiveTraining)
        {
            // The candidates are tried in order, and the first existing file wins. Its first line
            // is trimmed. An empty file throws IndexOutOfRangeException.
            string[] doneNames = new string[] { "LatestSuccess.Done", "LatestBuild.Done" };

            if (fLiveTraining && branchName.Equals("mtmain_ppe", StringComparison.InvariantCultureIgnoreCase))
            {
                doneNames = new string[] { "LatestShipped.Done" };
            }

            foreach (string doneName in doneNames)
            {
                string path = string.Format("{0}\\{1}\\official\\{2}", buildDropPath, branchName, doneName);
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    return lines[0].Trim();
                }
            }
            return string.Empty;
        }
    }
}
