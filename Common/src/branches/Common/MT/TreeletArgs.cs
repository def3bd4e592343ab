/*
 * Reads a treelet config file and keeps every trimmed line in order. Model paths from recognized
 * directives go into the AModel fields, and each replaceable line is recorded under a key.
 * InsertFullPath rewrites the collected OtherModels paths in place. ToArgs then emits the stored
 * lines, swapping keyed lines for caller-supplied text and appending unknown keys, so its output
 * reflects any earlier InsertFullPath call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Common.MT
{
    public class TreeletArgs : AModel
    {
        protected Dictionary<string, int> m_param = new Dictionary<string, int>();  // name -> input_lines index

        /// <summary>
        /// Returns the keyed line's current stored text, including any InsertFullPath rewrite, or
        /// null for an unknown key.
        /// </summary>
        public string InputLine(string key)
        {
            int idx;
            if (m_param.TryGetValue(key, out idx)) return m_input_lines[idx].Item1;
            return null;
        }
        public TreeletArgs(string inConfigFile)
        {
            Engine = EngineType.treelet;
            m_input_lines = new List<Tuple<string, string>>();
            LMs = new List<string>();
            OtherModels = new List<string>();

            foreach (string line in File.ReadAllLines(inConfigFile))
            {
                int idx = m_input_lines.Count;
                Tuple<string, string> input_line = new Tuple<string, string>(line.Trim(), null);
                // Lines mentioning t2s_model_debug are stored as "//", so they are skipped below
                // and written out as a comment line.
                if (input_line.Item1.Contains("t2s_model_debug")) input_line = Tuple.Create("//", input_line.Item2); // comment out t2s_model_debug
                m_input_lines.Add(input_line);

                string line_stripped = input_line.Item1;
                if (line_stripped.StartsWith("//") || line_stripped.Length == 0) continue; // nothing to do
                string[] parts = line_stripped.Split(space, StringSplitOptions.RemoveEmptyEntries);
                // The last token picks the key. If it parses to a nonzero integer, the line is
                // Map2 and its path is the second-to-last token; otherwise Map1 takes the last
                // token. "mappingtable a b.map 1" sets Map2 to "b.map". Keys are added with
                // Dictionary.Add, so a second line with the same key throws.
                if (parts.Length >= 3 && (parts[0] == "remotemappings" || parts[0] == "mappingtable"))
                {
                    int z;
                    if (!Int32.TryParse(parts[parts.Length - 1], out z)) z = 0;
                    if (z == 0)
                    {
                        Map1 = parts[parts.Length - 1];
                        input_line = Tuple.Create(input_line.Item1, "Map1");
                    }
                    else
                    {
                        Map2 = parts[parts.Length - 2];
                        input_line = Tuple.Create(input_line.Item1, "Map2");
                    }
                    m_param.Add(input_line.Item2, idx);
                    continue;
                }
                if (parts.Length >= 3 && parts[0] == "phrasetable")
                {
                    MMPhrase = parts[parts.Length - 1];
                    input_line = Tuple.Create(input_line.Item1, "MapPhrase");
                    m_param.Add(input_line.Item2, idx);
                    continue;
                }
                if (parts.Length >= 5 && parts[0] == "t2s_lm" && parts[2].StartsWith("target"))
                {
                    // The suffix after "target" must be an integer or Int32.Parse throws. LMs is
                    // padded with nulls up to that index, so "target2" fills slot 2 even if slots
                    // 0 and 1 are never set.
                    int lmNum = Int32.Parse(parts[2].Substring("target".Length));
                    while (LMs.Count <= lmNum) LMs.Add(null);
                    LMs[lmNum] = parts[4];
                    input_line = Tuple.Create(input_line.Item1, parts[2]);
                    m_param.Add(input_line.Item2, idx);
                    continue;
                }
                if (parts.Length >= 4 && parts[0] == "truecase")
                {
                    TCM = parts[parts.Length - 1];
                    input_line = Tuple.Create(input_line.Item1, parts[0]);
                    m_param.Add(input_line.Item2, idx);
                    continue;
                }
                if (parts.Length >= 4 && parts[0] == "verbatim")
                {
                    OtherModels.Add(parts[3]);
                    if (parts.Length == 5) OtherModels.Add(parts[4]);
                    input_line = Tuple.Create(input_line.Item1, parts[2]);
                    m_param.Add(input_line.Item2, idx);
                    continue;
                }
                // These lines feed OtherModels for path rewriting but get no key, so ToArgs cannot
                // replace them.
                if (parts.Length >= 3 && (parts[0] == "templates" || parts[0] == "disclex" || parts[0] == "t2s_defaultmappings" || parts[0] == "t2s_unbreaker"))
                {
                    OtherModels.Add(parts[2]);
                    continue;
                }
                if (parts.Length >= 2 && parts[0] == "process") OtherModels.Add(parts[1]);
            }
        }

        /// <summary>
        /// Every occurrence of each OtherModels path anywhere in a line is replaced. A path ending
        /// in .lambdas.cmn, in any case, is swapped for the given full path instead of being joined
        /// to modelDIR. Paths held only in Map1, Map2, MMPhrase, TCM or LMs are not rewritten.
        /// </summary>
        public void InsertFullPath(string modelDIR, string lambdas_cmn_fullpath)
        {
            for (int i = 0; i < m_input_lines.Count; i++)
            {
                string line = m_input_lines[i].Item1;
                //remove phrase/lambdas.cmn from the path given in the treelet ini and add the full path given here instead
                foreach (string path in OtherModels)
                {
                    if (path.ToLower().EndsWith(".lambdas.cmn"))
                    {//we will need the full path to lambdas.cmn - it depends on the treelet model it is used with
                        line = line.Replace(path, lambdas_cmn_fullpath);
                    }
                    else
                    {
                        line = line.Replace(path, Path.Combine(modelDIR, path));
                    }
                }
                m_input_lines[i] = Tuple.Create(line, m_input_lines[i].Item2);
            }
        }

        public override string[] ToArgs(Dictionary<string, string> new_param)
        {
            List<string> args = new List<string>();
            for (int i = 0; i < m_input_lines.Count; i++)
            {
                Tuple<string, string> input_line = m_input_lines[i];
                string line = input_line.Item1;
                // Scans m_param for the key stored under this line index. Lines without a key,
                // such as comments, pass through unchanged.
                string key = m_param.FirstOrDefault(kv => kv.Value == i).Key;
                string newline;
                if (!String.IsNullOrEmpty(key) && new_param != null && new_param.TryGetValue(key, out newline)) args.Add(newline);
                else args.Add(line);
            }
            // Keys of new_param that match no config line are appended after all stored lines, in
            // the dictionary's enumeration order.
            if (new_param != null)
            {
                int tmp;
                foreach (string key in new_param.Keys)
                {   // for new parameters not defined in config file
                    if (!m_param.TryGetValue(key, out tmp)) args.Add(new_param[key]);
                }
            }
            return args.ToArray();
        }
    }
}
