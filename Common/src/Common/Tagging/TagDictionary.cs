using Common.Collections;
using Common.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Tagging
{
    /// <summary>
    /// Maps each word to the tags it may take. Words not present fall back to the "[UNK]" entry,
    /// and after Train "[PRE]" and "[POST]" map only to themselves.
    /// </summary>
    public class TagDictionary
    {
        protected Dictionary<string, List<string>> m_dict;

        public void Save(string sFile)
        {
            // Overwrites any existing file and writes UTF-16.
            using (StreamWriter sw = new StreamWriter(sFile, false, Encoding.Unicode))
                Save(sw);
        }

        /// <summary>
        /// Format: a header, the entry count, then one line per word (a leading tab, the word, then
        /// its tags, all tab-separated), then a footer. Words and tags must not contain tabs or
        /// line breaks, or they will not read back as written.
        /// </summary>
        public void Save(TextWriter tw)
        {
            tw.WriteLine("BEGIN_TAGDICT");
            tw.WriteLine(m_dict.Count);
            foreach (var kvp in m_dict)
            {
                tw.Write("\t{0}", kvp.Key);
                foreach (string sTag in kvp.Value)
                    tw.Write("\t{0}", sTag);
                tw.WriteLine();
            }
            tw.WriteLine("END_TAGDICT");
        }

        /// <summary>
        /// Reads the format written by Save and consumes exactly its lines, so other data may
        /// follow on the same reader.
        /// </summary>
        public TagDictionary(TextReader tr)
        {
            m_dict = new Dictionary<string, List<string>>();
            String sHeaderLine = tr.ReadLine();
            if(sHeaderLine != "BEGIN_TAGDICT")
            {
                throw new Exception("Expecting line BEGIN_TAGDICT");
            }

            int cWords = int.Parse(tr.ReadLine());
            for (int i = 0; i < cWords; i++)
            {
                String[] rgsParts = tr.ReadLine().Split('\t');
                // Every entry line must begin with a tab, so the first split part is empty.
                if (rgsParts[0].Length > 0)
                {
                    throw new Exception("malformed line.");
                }
                String sWord = rgsParts[1];
                // A repeated word replaces its earlier entry.
                List<string> lsTags = m_dict[sWord] = new List<string>();
                for( int j = 2; j < rgsParts.Length; ++j)
                {
                    lsTags.Add(rgsParts[j]);
                }
            }
            String sFooterLine = tr.ReadLine();
            if (sFooterLine != "END_TAGDICT")
            {
                throw new Exception("Expecting line END_TAGDICT");
            }

        }

        protected TagDictionary()
        {
        }

        public static TagDictionary Train(string sFilespec)
        {
            return Train(sFilespec, 3, 100);
        }

        /// <summary>
        /// Input is one sentence per line of space-separated "word|tag" tokens. Only the first two
        /// parts of a token are used.
        /// </summary>
        public static TagDictionary Train(string sFilespec, int iOpenClassCutoff, int iMinTagCountCutoff)
        {
            Counter<String> cRawWords = new Counter<String>();
            Dictionary<String, Counter<String>> dictCountPairs = new Dictionary<string, Counter<string>>();
            Counter<String> cTags = new Counter<string>();
            int cSentences = 0;
            int cTokens = 0;
            foreach (String sFile in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (String sSentence in FileEnum.GetLines(sFile))
                {
                    ++cSentences;
                    foreach (String sTok in sSentence.Split(' '))
                    {
                        if (sTok.Length == 0)
                            continue;
                        ++cTokens;
                        string[] rgsParts = sTok.Split('|');
                        string sWord = rgsParts[0];
                        string sTag = rgsParts[1];
                        cRawWords.Increment(sWord);
                        if (!dictCountPairs.ContainsKey(sWord))
                            dictCountPairs[sWord] = new Counter<string>();
                        if (1 == dictCountPairs[sWord].Increment(sTag))
                            cTags.Increment(sTag);
                    }
                }
            }
            // Now we have counted words and (word, tag) pairs
            TagDictionary td = new TagDictionary();
            td.m_dict = new Dictionary<string, List<string>>();

            // Counts, per tag, how many distinct rare words were seen with it, not how many
            // tokens.
            Counter<string> cOpenClassTags = new Counter<string>();

            // Now we determine a mapping from words to possible tags.
            // Infrequent words (cutoff off by default 3 occurances) can have ANY tag observed in training, and are collectively
            // accounted for using the [UNK] keyword. All other words have the tag possibilities observed in training
            // assigned to them in a word-specific way
            // to do that, we iterate over all words

            foreach (string sWord in cRawWords.Keys)
            {
                // Words seen fewer than iOpenClassCutoff times get no entry of their own and are
                // covered by "[UNK]".
                bool wordIsOpenClass = cRawWords[sWord] < iOpenClassCutoff;

                // and all the parts of speech that were also observed for this pair
                foreach (String sTag in dictCountPairs[sWord].Keys)
                {
                    // if the word is too infrequent, skip it and pool counts
                    if (wordIsOpenClass)
                        cOpenClassTags.Increment(sTag);
                    else // otherwise, assign the (word, tag) pair as something which can be decoded for
                    {
                        if (!td.m_dict.ContainsKey(sWord))
                            td.m_dict[sWord] = new List<string>();
                        td.m_dict[sWord].Add(sTag);
                    }
                }
            }

            // and add the mapping for the special [UNK] word which maps to any open-class tag encountered
            List<string> lsOpen = td.m_dict["[UNK]"] = new List<string>();
            // A tag joins "[UNK]" only if more than iMinTagCountCutoff rare words carried it. With
            // the default 100, a tag seen on exactly 100 rare words is left out.
            foreach (var kvp in cOpenClassTags)
                if (kvp.Value > iMinTagCountCutoff)
                    lsOpen.Add(kvp.Key);

            // These match the out-of-range tokens returned by TokenSequence, and each allows only
            // itself as a tag.
            td.m_dict["[PRE]"] = new List<string>(new string[] { "[PRE]" });
            td.m_dict["[POST]"] = new List<string>(new string[] { "[POST]" });

            return td;
        }


        /// <summary>
        /// Unseen words get the "[UNK]" tags. A dictionary read from a stream without an "[UNK]"
        /// entry throws KeyNotFoundException here for them.
        /// </summary>
        public IEnumerable<string> TagPossibilities(string s)
        {
            return
                (m_dict.ContainsKey(s) ?
                    m_dict[s] :
                    m_dict["[UNK]"]); // any open-class word will have only its open-class tags
        }

    }
}
