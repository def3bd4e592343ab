using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.IO;
using Common.Utils;

namespace Common.MT
{
    /// <summary>
    /// Paths of the model 1 table and the source and target vocab files for a language pair. Each
    /// name is resolved when the object is built.
    /// </summary>
    public class Model1Files
    {
        public string Model1File { get; private set; }
        public string SourceVocabFile { get; private set; }
        public string TargetVocabFile { get; private set; }
        public string Source { get; private set; }
        public string Target { get; private set; }
        public string Domain { get; private set; }

        /// <summary>
        /// Directory name source_target_domain, e.g. eng_deu_general.
        /// </summary>
        private const string _kstrModelPathFormat = "{0}_{1}_{2}";
        private const string _kstrOldModel1FileFormat = "{0}_{1}_fore.ttable";
        /// <summary>
        /// The newer dotted names are listed before the older ones, so they are tried first.
        /// </summary>
        private const string _kstrModel1FileFormat = "{0}.{1}.{2}.fore.ttable";
        /// <summary>
        /// The old vocab name uses only argument {3}, "src" or "tgt", so it does not depend on the
        /// language pair.
        /// </summary>
        private const string _kstrOldVocabFileFormat = "{3}.vocab.gz";
        private const string _kstrVocabFileFormat = "{0}.{1}.{2}.{3}.vocab.gz";

        public Model1Files(string directory, string source, string target) : this(directory, source, target, "general") { }
        /// <summary>
        /// Throws FileNotFoundException when none of the candidate names exists for any of the
        /// three files.
        /// </summary>
        public Model1Files(string directory, string source, string target, string domain)
        {
            Model1File = GetModel1FileName(directory, source, target, domain);
            SourceVocabFile = GetVocabFileName(directory, source, target, domain, "src");
            TargetVocabFile = GetVocabFileName(directory, source, target, domain, "tgt");
            Source = source;
            Target = target;
            Domain = domain;
        }

        /// <summary>
        /// Given a lang pair, find the model 1 files for that lang pair. Allows you to pass in
        /// user-readable names, such as 'eng' or 'deu'; if we match a lang pair that is not 
        /// exactly the one requested, then the actual names are updated to match.
        /// </summary>
        /// <param name="directory">Base directory in which to search. Expected directory structure
        /// under base is ?_?_general/vCurrent*/final/.</param>
        /// <param name="source">Source language of lang-pair; e.g. "eng." Updated if pair match is
        /// found but is non-exact.</param>
        /// <param name="target">Target language of lang-pair; e.g. "eng". Updated if pair match is
        /// found but is non-exact.</param>
        /// <returns>null if no match could be found in the specified root; otherwise, a could-be
        /// exact match</returns>
        public static Model1Files FindModel1Files(string directory, string source, string target)
        {
            // Passes exact = true, so only the directory with exactly these names is looked for.
            // source and target are passed by value; any adjusted names reach the caller only
            // through Source and Target of the result.
            return FindModel1Files(directory, source, target, "general", true);
        }

        /// <summary>
        /// Given a lang pair, find the model 1 files for that lang pair. Allows you to pass in
        /// user-readable names, such as 'eng' or 'deu'; if we match a lang pair that is not 
        /// exactly the one requested, then the actual names are updated to match.
        /// </summary>
        /// <param name="directory">Base directory in which to search. Expected directory structure
        /// under base is ?_?_general/vCurrent*/final/.</param>
        /// <param name="source">Source language of lang-pair; e.g. "eng." Updated if pair match is
        /// found but is non-exact.</param>
        /// <param name="target">Target language of lang-pair; e.g. "eng". Updated if pair match is
        /// found but is non-exact.</param>
        /// <returns>null if no match could be found in the specified root; otherwise, a could-be
        /// exact match</returns>
        public static Model1Files FindModel1Files(string directory, string source, string target, bool exact)
        {
            return FindModel1Files(directory, source, target, "general", exact);
        }

        public static Model1Files FindModel1Files(string directory, string source, string target, string domain, bool exact)
        {
            // Find vCurrent model directory, and fix up language names if needed.
            directory = GetModelPathForTlwNames(directory, ref source, ref target, domain, exact);
            // null when no pair directory has a vCurrent child with a date-named directory.
            if (directory == null) { return null; }

            // Assemble walue to return and advance to caller.
            return new Model1Files(Path.Combine(directory, "final"), source, target, domain);
        }

        /// <summary>
        /// Given a set of lang pair three-letter Windows language names, find the correct directory
        /// that includes data for that language pair.
        /// 
        /// This function takes into account finer ordinality than TLW names, using the rule that
        /// if a directory with the matching language pair cannot be found with the exact
        /// combination of TLWs as specified, but it can be found by using the "neutral" TLW in
        /// place of one of the specific TLWs, and there is only one of that combo, we return the
        /// neutral-containing combo as a match.
        /// 
        /// For example, specific cultures fra-CA (Canada) and fra-FR (France) have the same
        /// three-letter Windows language name, fra, and if we have a directory ..._general/f_e_data,
        /// then specifying TLW names 'fra', 'eng' will resolve as a "nearest match" to that
        /// directory, and will update the referenced variables from 'fra' to 'fr_e'. A futher
        /// instance of lang-pair data for 'fra' and 'eng' would spoil this, however.
        /// This rule allows us to use intuitive language names for those that we expect users
        /// to play with (e.g. 'eng' or 'fra') while still allowing the less intuitive names to be
        /// used to access such models.
        /// 
        /// Also note that since all of our project names use three-character names for their
        /// source and target lang-pair elements, so no scenario may exist where two or more
        /// actual language directories may be matched by a given combination of TLWs.
        /// </summary>
        /// <param name="directory">In: directory in which to search. Out: unchanged.</param>
        /// <param name="strLhsTlwTerm">In/Out: The source-language TLW specified. Updated to the
        /// "nearest match" if found, e.g. { 'fra' -> 'fr_e' }.</param>
        /// <param name="strRhsTlwTerm">In/Out: The target-language TLW specified. See above.</param>
        /// <param name="domain">In: The domain name specified.</param>
        /// <returns>null if no path may be found; otherwise the path to the located directory.</returns>
        private static string GetModelPathForTlwNames(string directory, ref string strLhsTlwTerm, ref string strRhsTlwTerm, string domain, bool exact)
        {
            string virtualPath = Path.Combine(directory, string.Format(_kstrModelPathFormat, strLhsTlwTerm, strRhsTlwTerm, domain));
            // Exact names are tried first. If that directory exists but has no usable dated child,
            // the non-exact search below still runs.
            if (RetryDirectory.Default.Exists(virtualPath))
            {
                virtualPath = FindLatestVCurrent(virtualPath);
                if (virtualPath != null)
                {
                    return virtualPath;
                }
            }

            // If no directory of the specified names exist, try combinations that involve specific
            //  cultures that have the same TLW designator.
            if (!exact)
            {
                // The substrings below take the name as two three-letter codes separated by '_' at
                // index 3.
                foreach (string langPairDir in RetryDirectory.Default.GetDirectories(directory, string.Format(_kstrModelPathFormat, "???", "???", domain)))
                {
                    string dirName = Path.GetFileName(langPairDir);
                    // First, short-cut: if the neutral culture TLWs don't match, don't bother testing
                    //  all of the per-culture permutations.
                    string strActualNeutralLhs = dirName.Substring(0, 3);
                    // Matches when the names are equal ignoring case, or when the requested name
                    // equals the neutral name mapped from the directory's name.
                    if (!IsCultureMatch(strLhsTlwTerm, strActualNeutralLhs))
                        continue;

                    string strActualNeutralRhs = dirName.Substring(4, 3);
                    if (!IsCultureMatch(strRhsTlwTerm, strActualNeutralRhs))
                        continue;

                    // At this point, the LHS and RHS match the current directory by neutral language. Build
                    // a full path and see if we find a match using the neutral names.
                    virtualPath = Path.Combine(directory, string.Format(_kstrModelPathFormat, strActualNeutralLhs, strActualNeutralRhs, domain));
                    // The first directory that matches and has a dated child wins; the order is
                    // whatever GetDirectories returns.
                    virtualPath = FindLatestVCurrent(virtualPath);
                    if (virtualPath != null)
                    {
                        // The ref names change only on success.
                        strLhsTlwTerm = strActualNeutralLhs;
                        strRhsTlwTerm = strActualNeutralRhs;
                        return virtualPath;
                    }
                }
            }

            return null;
        }

        private static string GetModel1FileName(string directory, string lhs, string rhs, string domain)
        {
            return GetFormattedExistingFile(directory, new string[] {_kstrModel1FileFormat, _kstrOldModel1FileFormat}, new string[] {lhs, rhs, domain});
        }

        private static string GetVocabFileName(string directory, string lhs, string rhs, string domain, string srcOrTgt)
        {
            return GetFormattedExistingFile(directory, new string[] { _kstrVocabFileFormat, _kstrOldVocabFileFormat }, new string[] { lhs, rhs, domain, srcOrTgt });
        }
 
        private static string GetFormattedExistingFile(string directory, string[] formats, string[] args)
        {
            // The string[] is passed as the params object[] itself, so {0} to {3} index its
            // elements. A format may use only some of them.
            List<string> options = new List<string>(formats.Select(format => Path.Combine(directory, string.Format(format, args))));

            for (int i = 0; i < options.Count; ++i)
            {
                string file = options[i];
                if (RetryFile.Default.Exists(file))
                {
                    return file;
                }
                else if (Path.GetExtension(file).ToLowerInvariant() == ".gz")
                {
                    options.Add(Path.ChangeExtension(file, null));
                }
            }

            // The message lists every name tried, including the ones without .gz.
            throw new FileNotFoundException("Release path exists, but no expected files found there. Tried these names: " + string.Join(", ", options));
        }

        private static bool IsCultureMatch(string strRequestedTlw, string strSpecificTlw)
        {
            if (strRequestedTlw.Equals(strSpecificTlw, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            string strActualNeutralTlw = GetNeutralCultureForSpecificTlw(strSpecificTlw);
            // null when the name is not in the map, which includes every name that equals its own
            // neutral name.
            return strActualNeutralTlw != null && strRequestedTlw.Equals(strActualNeutralTlw, StringComparison.InvariantCultureIgnoreCase);
        }

        private static string FindLatestVCurrent(string langPairPath)
        {
            // There should be a directory as a child of the vCurrent directory that is named with 
            // a date-time expression (following a consistent format). We will pick the one with
            // the largest date-time.
            string vCurrent = Path.Combine(langPairPath, "vCurrent");
            if (!RetryDirectory.Default.Exists(vCurrent))
            {
                return null;
            }

            var latest = RetryDirectory.Default
                .GetDirectories(vCurrent)
                .Select(dir =>
                    {
                        string dirName = Path.GetFileName(dir);
                        DateTime dt;
                        // Only child names that parse in this format count. They are then ordered
                        // by the name string, not by the parsed time. This gives time order as
                        // long as the names are zero-padded to the field widths.
                        return DateTime.TryParseExact(dirName, "yyyy_MM_dd_HH'h_'mm'm_'ss's'", null, DateTimeStyles.None, out dt)
                            ? new { Name = dirName, FullPath = dir }
                            : null;
                    })
                .Where(item => item != null)
                .OrderByDescending(item => item.Name)
                .FirstOrDefault();
            return latest == null ? null : latest.FullPath;
        }

        // For thread-safe lazy initialization, recommend http://msdn.microsoft.com/en-us/magazine/cc163758.aspx
        private static Lazy<Dictionary<string, CultureRecord>> _specificToNeutral = new Lazy<Dictionary<string, CultureRecord>>(() => InitializeCultureMap());
        /// <summary>
        /// The default value has a null Tlw; lookups return that for an unknown name.
        /// </summary>
        private struct CultureRecord
        {
            public string Tlw { get; private set; }
            public CultureInfo CultureInfo { get; private set; }
            public CultureRecord(string tlw, CultureInfo cultureInfo)
                : this()
            {
                Tlw = tlw;
                CultureInfo = cultureInfo;
            }
        }

        /// <summary>
        /// Given a three-letter windows name for a language, produces the netural culture
        /// equivalent; e.g. zh-cn => zho, fr-ca => fra.
        /// NOTE: If two cultures have identical TLW names, the assertion that the neutral
        /// versions of those cultures have the same name also must be true; otherwise an
        /// invalid state exists and an Exception is thrown.
        /// </summary>
        /// <param name="strTlwName"></param>
        /// <returns></returns>
        private static string GetNeutralCultureForSpecificTlw(string strTlwName)
        {
            CultureRecord cr;
            // Keys are stored lower case, so the lookup lowers too. On a miss cr is left at its
            // default.
            _specificToNeutral.Value.TryGetValue(strTlwName.ToLowerInvariant(), out cr);
            return cr.Tlw;
        }

        private static Dictionary<string, CultureRecord> InitializeCultureMap()
        {
            CultureRecord cr;
            Dictionary<string, CultureRecord> map = new Dictionary<string, CultureRecord>();
            foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures))
            {
                string strSpecific = ci.ThreeLetterWindowsLanguageName.ToLowerInvariant();
                // For a neutral culture both names are the same, so the check below skips it; only
                // specific cultures end up in the map.
                string strNeutral = (ci.IsNeutralCulture ? ci.ThreeLetterWindowsLanguageName : ci.Parent.ThreeLetterWindowsLanguageName).ToLowerInvariant();
                if (strSpecific == strNeutral)
                {
                    continue;   // skip redundant entries
                }

                // Do some extra consistency checking that we need to make as assumptions to carry out this
                // plan; only way we'd miss any would be if we counted cultures backwards, i.e. the neutral ones
                // first, then the specific ones, and we tested for equal cultures below, so even if we
                // reversed the order we'd still catch it as long as we have the consistency requirement that
                // each TLW points to the same neutral TLW.
                if (map.TryGetValue(strSpecific, out cr))
                {
                    if (cr.Tlw != strNeutral)
                    {
                        // See method comments.
                        throw new Exception(string.Format(
                            "Program error. Two cultures ({0} and {1}) have the same three-letter Windows name {2}, but map to different neutral TLW names ({3} and {4}, respectively).",
                            cr.CultureInfo.Name,
                            ci.Name,
                            strSpecific,
                            cr.Tlw,
                            strNeutral));
                    }
                    continue;
                }

                map.Add(strSpecific, new CultureRecord(strNeutral, ci));
            }

            return map;
        }
    }
}
