/*
 * Collects the model files and option values a translation decoder configuration refers to, and
 * reads feature-weight files into decoder parameters. The constructor parses a key = value config
 * file once, keeps every line so ToArgs can write it back with some values replaced, and sorts
 * known keys into model slots (TCM, Map1, Map2, LMs, OtherModels). AllFilesInSearchgold and
 * GetModelBaseNameAndType build such an object, choosing TreeletArgs for treelet configs, and list
 * the files from those slots. ReadPDWeights groups "s v" weight lines by feature name and can
 * scale them by the sum of their absolute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using Common.Utils;
using Common.Text;
using Common.Collections;

namespace Common.MT
{
    /// <summary>
    /// Parsed decoder configuration; keeps both a key/value map and the original line order so it
    /// can be rewritten.
    /// </summary>
    public class DecoderArgs : AModel
    {
        /// <summary>
        /// Upper limit on the confusion network weight count; ReadPDWeights throws when the highest
        /// ConfusionNetwork index plus one exceeds it.
        /// </summary>
        public const int MAX_CN_FEATURES = 4;

        /// <summary>
        /// Last value seen for each key; a key repeated in the file keeps only its final value
        /// here.
        /// </summary>
        public Dictionary<string, string> m_param = new Dictionary<string, string>();
        /// <summary>
        /// Group 1 is the leading run of word characters before optional whitespace and '='; group
        /// 2 is everything after the first '=', trimmed later.
        /// </summary>
        public static Regex rAssignment = new Regex(@"^(\w+?)\s*=(.*)$", RegexOptions.Compiled);

        /// <summary>
        /// Returns list of all model files from config_file
        /// </summary>
        public static List<string> AllFilesInSearchgold(string config_file, bool fTreelet)
        {
            // Parsing the config through the matching subclass fills TCM, Map1, Map2, LMs and
            // OtherModels, which the rest of the method reads.
            AModel x = null;

            if (fTreelet)
                x = new TreeletArgs(config_file);
            else
                x = new DecoderArgs(config_file);

            List<string> L = new List<string>();

            L.Add(config_file);
            L.Add("TextNormalization.filters");

            // Finds the third '.' in the file name, so "en.fr.gen.cfg" gives the prefix
            // "en.fr.gen"; with fewer than three dots the prefix stays empty.
            int i = config_file.IndexOf('.');
            if (i >0)
                i = config_file.IndexOf('.', i + 1);
            if (i>0)
                i = config_file.IndexOf('.', i + 1);
            string _base = string.Empty;

            if (i > 0)
                _base = config_file.Substring(0, i);
            
            // With an empty prefix these entries are just the bare suffixes, such as
            // ".translated_gold.txt".
            L.Add(_base + ".translated_gold.txt");
            if (!fTreelet)
                L.Add(_base + ".lambdas.cmn");
            
            // OtherModels already holds the suffixed files for a HieroTable and the reordering or
            // syntax LM prefixes enabled in the config.
            L.AddRange(x.OtherModels);

            if (!String.IsNullOrEmpty(x.TCM))
                L.Add(x.TCM);
            // Each phrase table contributes three files sharing its base name.
            if (!String.IsNullOrEmpty(x.Map1))
            {
                L.Add(x.Map1 + ".dat64");
                L.Add(x.Map1 + ".idx64");
                L.Add(x.Map1 + ".mmlexmap64");
            }
            if (!String.IsNullOrEmpty(x.Map2))
            {
                L.Add(x.Map2 + ".dat64");
                L.Add(x.Map2 + ".idx64");
                L.Add(x.Map2 + ".mmlexmap64");
            }
            // Each LM adds its own path, the path plus ".mmtmcb", and the path with its extension
            // replaced, so "x.lm" also yields "x.mmtokmap64".
            foreach (string s in x.LMs)
            {
                L.Add(s);
                L.Add(s + ".mmtmcb");
                L.Add(Path.ChangeExtension(s, ".mmtokmap64"));
            }

            return L;
        }

        /// <summary>
        /// Given the name of the config file for a configuration, return list of model files used
        /// in configuration along with category of each model file (TCM, LM, PhrasalTable, ...
        /// (format of each list entry: Item 1: Base name of model file, Item 2: Category of model file)
        /// </summary>
        public static List<Pair<string, string>> GetModelBaseNameAndType(string config_file)
        {
            List<Pair<string, string>> L = new List<Pair<string, string>>();

            AModel x = null;
            string phrase_table_type = string.Empty;

            // Only the ".cmn" extension selects the treelet parser and the "mappingtable"
            // category; any other extension is read as a phrasal config.
            if (Path.GetExtension(config_file) == ".cmn")
            {
                x = new TreeletArgs(config_file);
                phrase_table_type = "mappingtable";
            }
            else
            {
                x = new DecoderArgs(config_file);
                phrase_table_type = "phrases";
            }

            // TCM and LM entries are reduced to a file name without directory or extension, while
            // Map1 and Map2 are listed exactly as written in the config.
            if (!String.IsNullOrEmpty(x.TCM))
                L.Add(new Pair<string, string>(Path.GetFileNameWithoutExtension(x.TCM), "truecase"));
            if (!String.IsNullOrEmpty(x.Map1))
                L.Add(new Pair<string, string>(x.Map1, phrase_table_type));
            if (!String.IsNullOrEmpty(x.Map2))
                L.Add(new Pair<string, string>(x.Map2, phrase_table_type));
            foreach (string s in x.LMs)
            {
                L.Add(new Pair<string, string>(Path.GetFileNameWithoutExtension(s), "lm"));
            }

            return L;
        }

        public DecoderArgs(string inConfigFile)
        {
            // Every line, including comments and blanks, is kept as (trimmed text, key or null) so
            // ToArgs can reproduce the file in order.
            this.m_input_lines = new List<Tuple<string, string>>();
            this.Engine = EngineType.phrasal;
            this.LMs = new List<string>();
            this.OtherModels = new List<string>();

            bool traceDRM = false;
            bool traceSNGM = false;
            string DistertionFilePrefix = null;
            string SyntaxLMPrefix = null;

            foreach (string line in File.ReadAllLines(inConfigFile))
            {
                Tuple<string, string> input_line = new Tuple<string, string>(line.Trim(), null);
                this.m_input_lines.Add(input_line);

                // Lines starting with "//" and empty lines are kept in m_input_lines but never
                // matched as assignments.
                if (input_line.Item1.StartsWith("//") || input_line.Item1.Length == 0)
                    continue;

                Match m = rAssignment.Match(input_line.Item1);

                if (m.Success)
                {
                    string key = m.Groups[1].Value.Trim();

                    string value = m.Groups[2].Value.Trim();

                    m_param[key] = value;

                    // Records the key against the stored line, so ToArgs can substitute a new
                    // value on this exact line; a key repeated in the file gets both lines
                    // rewritten.
                    input_line = new Tuple<string, string>(input_line.Item1, key);
                    this.m_input_lines[this.m_input_lines.Count - 1] = input_line;

                    switch (key)
                    {
                        case "PhraseFixPrefix":
                        case "SentFixPrefix":
                        case "BeltatecH_NEFile":
                            this.OtherModels.Add(value);
                            break;

                        case "LexicalizedReorderingParameters":
                            DistertionFilePrefix = value;
                            break;
                        case "SyntaxNGramModelWrap":
                            SyntaxLMPrefix = value;
                            break;

                        // Only a case-insensitive "true" turns the flag on; any other value,
                        // including a later "false", turns it off.
                        case "LexicalizedReordering":
                            traceDRM = string.Compare(value, "true", true)==0;
                            break;
                        case "UseSyntaxNGramModel":
                            traceSNGM = string.Compare(value, "true", true)==0;
                            break;
                        
                        // A hiero table adds its three suffixed files and switches the engine from
                        // the default phrasal type.
                        case "HieroTable":
                            this.OtherModels.Add(value + ".dat64");
                            this.OtherModels.Add(value + ".idx64");
                            this.OtherModels.Add(value + ".mmlexmap64");
                            this.Engine = EngineType.hiero;
                            break;

                        case "TruecaseModel":
                            this.TCM = value;
                            break;
                        case "PhraseTable":
                            this.Map1 = value;
                            break;
                        case "SecondaryPhraseTable":
                            this.Map2 = value;
                            break;
                        // The whole LM list is replaced, so only the last such line in the file
                        // counts; entries are split using the separators in space.
                        case "ModelWrapLanguageModels":
                            this.LMs = value.Split(space, StringSplitOptions.RemoveEmptyEntries).ToList();
                            break;
                    }
                }
            }

            // The prefixes are added only after the loop, so the flag and its prefix line may
            // appear in either order in the file.
            if (traceDRM)
                OtherModels.Add(DistertionFilePrefix);
            if (traceSNGM)
            {
                OtherModels.Add(SyntaxLMPrefix);
                this.SyntaxLM = SyntaxLMPrefix;
            }
        }

        /// <summary>
        /// Returns value of option setting in config file
        /// </summary>
        public string GetOptionValue(string option)
        {
            // Returns null when the option was never assigned in the config file.
            string val;
            if (m_param.TryGetValue(option, out val))
                return val;
            return null;
        }
       
        /// <summary>
        /// Returns names of all options used in config file
        /// </summary>
        public IEnumerable<string> GetVariables()
        {
            // Yields keys lazily from m_param, so the sequence reflects the map at enumeration
            // time.
            foreach (string s in m_param.Keys)
                yield return s;
        }

        /// <summary>
        /// Returns list of entries of config file, with the values from new_param substitued for specified parameters.
        /// (Parameters in new_param that do not appear in config file are append at end of list. ToArgs does not change order of parameters that do not appear in
        /// new_param.
        /// </summary>
        public override string[] ToArgs(Dictionary<string,string> new_param)
        {
            // Lines with no key, or whose key is not in new_param, are copied as stored (trimmed);
            // a null new_param returns the original lines unchanged.
            List <string> L = new List<string>();

            for (int i = 0; i < this.m_input_lines.Count; i++)
            {
                Tuple<string, string> input_line = this.m_input_lines[i];

                if (input_line.Item2 == null || new_param == null || !new_param.TryGetValue(input_line.Item2, out string val))
                {
                    L.Add(input_line.Item1);
                }
                else
                {
                    string line = string.Format("{0} = {1}", input_line.Item2, val);
                    L.Add(line);
                }
            }

            // Keys absent from the original config are appended as "key = value" in new_param's
            // enumeration order.
            if (new_param != null)
            {
                foreach (string key in new_param.Keys)
                {
                    if (!m_param.TryGetValue(key, out _))
                    {
                        string line = string.Format("{0} = {1}", key, new_param[key]);
                        L.Add(line);
                    }
                }
            }

            return L.ToArray();
        }
        /// <summary>
        /// Appends sValue to the list for sKey, creating the list on first use, so repeated keys
        /// collect all their values in order.
        /// </summary>
        private static void AddEntry(Dictionary<string, List<string>> d, string sKey, string sValue)
        {
            if (d.ContainsKey(sKey))
            {
                d[sKey].Add(sValue);
            }
            else
            {
                List<string> l = new List<string>();
                d[sKey] = l;
                l.Add(sValue);
            }
        }

        /// <summary>
        /// Builds one space-separated weight string taking the fourth whitespace token of each
        /// non-blank, non-comment line, or "0" when a line has fewer than four tokens; "a b c 0.3"
        /// contributes "0.3".
        /// </summary>
        public static string ReadBELTATECHieroLambdas(string sFilename)
        {
            List<string> l = new List<string>();
            foreach (string s in File.ReadAllLines(sFilename))
            {
                string ss = s.Trim();
                if (string.IsNullOrEmpty(ss))
                    continue;
                if (ss.StartsWith("//"))
                    continue;

                string[] spl = WhitespaceTokenize.TokenizeToArray(s);
                if (spl.Length >= 4)
                {
                    l.Add(spl[3]);
                }
                else
                {
                    l.Add("0");
                }
            }
            return string.Join(" ", l.ToArray());
        }

        /// <summary>
        /// Reads "s v &lt;name&gt; &lt;value&gt;" lines, returning a map from decoder parameter
        /// name to a space-separated weight list, optionally scaled so the absolute values across
        /// all parameters sum to 1.
        /// </summary>
        public static Dictionary<string, string> ReadPDWeights(string pd_lambdas, bool fNorm)
        {
            Dictionary<string, List<string>> map_weights = new Dictionary<string, List<string>>();

            List<string> lsChannelWeights = new List<string>();
            List<string> lsSecondaryChannelWeights = new List<string>();

            List<string> lsLanguageModelWeights = new List<string>();
            List<string> lsLanguageModelOOVCountWeights = new List<string>();
            List<string> lsLexicalizedReorderingWeight = new List<string>();
            List<string> lsConfusionNetworkWeights = new List<string>();

            foreach (string s in File.ReadAllLines(pd_lambdas))
            {
                if (s.StartsWith("//"))
                    continue;

                // Any line not starting with exactly "s v " is ignored, so the third token is the
                // feature name and the fourth its weight.
                if (!s.StartsWith("s v "))
                    continue;

                string[] spl = s.Split(space, StringSplitOptions.RemoveEmptyEntries);
                if (spl.Length < 4)
                    continue;

                // The labels are tried in turn and the first match stores the weight in its
                // indexed list; a matched line is not also added as a plain "<name>Weight" entry.
                if (ParseWeights(pd_lambdas, "LexicalizedReordering", spl, ref lsLexicalizedReorderingWeight, "0.0")
                 || ParseWeights(pd_lambdas, "ChannelModel.1.", spl, ref lsSecondaryChannelWeights)
                 || ParseWeights(pd_lambdas, "ChannelModel", spl, ref lsChannelWeights)
                 || ParseWeights(pd_lambdas, "ConfusionNetwork", spl, ref lsConfusionNetworkWeights)
                 || ParseWeights(pd_lambdas, "LanguageModelOOVCount", spl, ref lsLanguageModelOOVCountWeights)
                 || ParseWeights(pd_lambdas, "LanguageModel", spl, ref lsLanguageModelWeights))
                {
                    continue;
                }

                // Unindexed features map to "<name>Weight", each repeat appending another value;
                // DistortionPenalty is renamed to DistortionModelWeight.
                string s1 = spl[2];
                string s2 = spl[3];

                string key = s1 + "Weight";
                if (s1 == "DistortionPenalty")
                    key = "DistortionModelWeight";

                AddEntry(map_weights, key, s2);
            }

            // The list length is the highest index seen plus one, so ConfusionNetwork4 alone
            // already gives five entries and throws.
            if (lsConfusionNetworkWeights.Count > DecoderArgs.MAX_CN_FEATURES)
                throw new ArgumentOutOfRangeException(string.Format("Maximum Number of supported confusion network features is {0}. Invalid number of weights {1}", DecoderArgs.MAX_CN_FEATURES, lsConfusionNetworkWeights.Count));

            foreach (string s in lsConfusionNetworkWeights)
                AddEntry(map_weights, "ConfusionNetworkWeights", s);

            foreach (string s in lsChannelWeights)
                AddEntry(map_weights, "ChannelModelWeights", s);

            foreach (string s in lsLanguageModelWeights)
                AddEntry(map_weights, "LanguageModelWeights", s);

            foreach (string s in lsLanguageModelOOVCountWeights)
                AddEntry(map_weights, "LanguageModelOOVCountWeights", s);

            foreach (string s in lsLexicalizedReorderingWeight)
                AddEntry(map_weights, "LexicalizedReorderingWeight", s);

            foreach (string s in lsSecondaryChannelWeights)
                AddEntry(map_weights, "SecondaryChannelModelWeights", s);

            // map first holds the raw weight strings, so when normalization is off or the total is
            // zero they are returned unchanged.
            Dictionary<string, string> map = new Dictionary<string, string>();
            double dTotal = 0.0;
            foreach (var p in map_weights)
            {
                string weights_as_string = string.Join(" ", p.Value.ToArray());
                map[p.Key] = weights_as_string;
                // The total runs over every weight of every parameter, so normalization is global
                // rather than per parameter.
                if (fNorm)
                {
                    foreach (string w in p.Value)
                    {
                        dTotal += System.Math.Abs(NumberParseExtensions.ParseDoubleOrThrow(w, "Invalid feature weight for parameter " + p.Key + " in file " + pd_lambdas));
                    }
                }
            }

            // Example: weights 1 and -3 give a total of 4 and become 0.25 and -0.75; a zero total
            // skips scaling and avoids dividing by zero.
            if (fNorm && dTotal > 0.0)
            {
                foreach (var p in map_weights)
                {
                    string[] as_string = new string[p.Value.Count];
                    for (int i = 0; i < as_string.Length; i++)
                    {
                        double d = NumberParseExtensions.ParseDoubleOrThrow(p.Value[i], "Invalid feature weight for parameter " + p.Key + " in file " + pd_lambdas);
                        double dNormalized = d / dTotal;
                        as_string[i] = dNormalized.ToString();
                    }
                    map[p.Key] = string.Join(" ", as_string);
                }
            }

            return map;
        }

        /// <summary>
        /// Returns true and stores spl[3] at the index following label when spl[2] is label
        /// followed only by digits; otherwise leaves lsWeights untouched and returns false.
        /// </summary>
        private static bool ParseWeights(string filename, string label, string[] spl, ref List<string> lsWeights, string defaultValue = null)
        {
            string p1 = spl[2];
            string s2 = spl[3];
            // label is used as a regex fragment, so any '.' in it matches any character.
            string pattern = "^" + label + "[0-9]+$";
            if (Regex.IsMatch(p1, pattern))
            {
                // The regex guarantees the rest is digits; "ChannelModel3" gives the index 3.
                string sCount = p1.Substring(label.Length);
                if (sCount.Length > 0)
                {
                    int i = sCount.ParseIntOrThrow("Invalid integer sCount for " + label + " feature in file " + filename + ": " + sCount);

                    // Pads with defaultValue up to the index, so "LexicalizedReordering2" on an
                    // empty list yields "0.0", "0.0", then the weight, and later indexes overwrite
                    // earlier ones.
                    while (lsWeights.Count <= i)
                        lsWeights.Add(defaultValue);
                    lsWeights[i] = s2;
                    return true;
                }
            }

            return false;
        }
    }
}
