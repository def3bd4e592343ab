/*
 * Turns one candidate segment of a tagged sentence (start position, length, proposed label) into
 * string features and a few real-valued features for the semi-Markov CRF. Tokens come from Word
 * and WikiTag, clusters from a word-to-cluster map read from a file, and shapes from WordType, for
 * the segment's tokens and for up to two neighbours on each side. Most features end with "&" and
 * the candidate label. Word types are cached per position. The cache is tied to the sentence
 * object last seen by GetBoolFeatures and is cleared when that object changes. Two static flags
 * shared by all instances trim how many features are produced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.IO;
using Common.Collections;
using System.Text.RegularExpressions;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class EmissionMonoFeatureExtractor : IFeatureGenerator<SemiCRFExample<string, string, Sentence>>
    {
        /// <summary>
        /// Shared signature of the per-position extractors, so AllFeats can take any of them as a
        /// method group.
        /// </summary>
        private delegate string GetFeature(SemiCRFExample<string, string, Sentence> instance, int position, int otherParam);

        /// <summary>
        /// Drops every cached per-position value; entries are keyed only by feature name and
        /// position, so values from one sentence would be wrong for the next.
        /// </summary>
        void ClearCache(Sentence currentSent)
        {
            Console.Error.WriteLine("Clearing cache");
            m_positionFeatureCache.Clear();
        }

        /// <summary>
        /// Returns null when the position is not cached yet, and as a side effect creates the empty
        /// inner table for featName, which Add depends on.
        /// </summary>
        private string Value(string featName, int position)
        {
            if (m_positionFeatureCache.TryGetValue(featName, out var d) == false)
            {
                d = new Dictionary<int, string>();
                m_positionFeatureCache.Add(featName, d);
            }

            if (d.TryGetValue(position, out var val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// Must follow a Value call for the same featName, because the indexer throws if the inner
        /// table is absent; Dictionary.Add also throws if the position is already cached.
        /// </summary>
        private void Add(string featName, int position, string value)
        {
            var d = m_positionFeatureCache[featName];
            d.Add(position, value);
        }

        string[] tags = new string[] { "PER", "GPE", "ORG", "DATE"};
        /// <summary>
        /// Prefix lengths for cluster names; each entry yields its own BC, neighbour BC and PC
        /// features.
        /// </summary>
        public int[] clengths = new int[] { 20 };

        Dictionary<String, String> m_wordJClusters = new Dictionary<string, string>();
        /// <summary>
        /// Feature name, then position, then value; valid only for the sentence held in m_lastPair.
        /// </summary>
        Dictionary<String, Dictionary<int, String>> m_positionFeatureCache = new Dictionary<string, Dictionary<int, string>>();

        /// <summary>
        /// Sentence that the cache currently describes, compared by reference rather than by
        /// content.
        /// </summary>
        Sentence m_lastPair = null;
        IPhraseCountDictionary gTagger;
        public string lang;

        /// <summary>
        /// Static, so it applies to every instance; when true, GetBoolFeatures stops after the wiki
        /// and first-word features.
        /// </summary>
        public static bool m_baseEntityFeaturesOnly = false;

        /// <summary>
        /// Also static; when true, it drops the Wikiglobal pairing, the first-word features and all
        /// real features.
        /// </summary>
        public static bool m_minFeatures = false;

        public EmissionMonoFeatureExtractor(String jclusterPath, string lang, IPhraseCountDictionary gTagger)
        {
            this.gTagger = gTagger;
            this.lang = lang;
            // With a null path the map stays empty, so every cluster lookup misses.
            if (jclusterPath != null)
            {
                String[] parts;
                foreach (String line in FileEnum.GetLines(jclusterPath))
                {
                    // Splits on spaces and tabs: the first token is the word and the second its
                    // cluster, and any further tokens are ignored. A line with fewer than two
                    // tokens throws, and so does a repeated word, through Dictionary.Add.
                    parts = line.Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    m_wordJClusters.Add(parts[0], parts[1]);
                }
            }
        }

        public String JClusterName(String word)
        {
            string name = "UNK";

            if(!m_wordJClusters.TryGetValue(word, out name))
            {

                return name;
            
            }

            return name;
            
        }

        public String JClusterName(Int32 length, String word)
        {


            
            String name = "UNK";

            if (!m_wordJClusters.TryGetValue(word, out name))
            {

                return name;

            }

            // A cluster name shorter than the prefix is marked rather than cut. With length 20,
            // "0110" gives "0110shrt", while a 25-character name gives its first 20 characters.
            if (name.Length < length)
            {
                return name + "shrt";
            }

            String name2 = name.Substring(0, length);
            return name2;


        }

        public String JClusterName(SemiCRFExample<string, string, Sentence> instance, 
            Int32 position, Int32 length)
        {
            String word = Word(instance, position, 0);
            return JClusterName(length, word);
        }


        /// <summary>
        /// Ignores the length argument and returns the full cluster name; the parameter only exists
        /// to match GetFeature.
        /// </summary>
        public String JCluster(SemiCRFExample<string, string, Sentence> instance, 
            Int32 position, Int32 length)
        {
            String word = Word(instance, position, 0);
            return JClusterName(word);
        }

        public String WikiTag(SemiCRFExample<string, string, Sentence> instance,
            Int32 position, Int32 other)
        {

            // Positions before the sentence map to "<sos>", and positions at or past inputLength
            // map to "<eos>", so neighbour features near the edges never index out of range.
            if(position >=0 && position < instance.context.inputLength)
            {
                return instance.context.otherContext.RawTgtTags[position];
            }
            else if(position < 0)
            {
                return "<sos>";
            }
            return "<eos>";
        }

        public String Word(SemiCRFExample<string, string, Sentence> instance,
            Int32 position, Int32 other)
        {
            // Same boundary rule as WikiTag, but reading the input tokens.
            if (position >= 0 && position < instance.context.inputLength)
            {
                return instance.context.inputSequence[position];
            }
            else if (position < 0)
            {
                return "<sos>";
            }
            return "<eos>";
        }



        public String LCWord(SemiCRFExample<string, string, Sentence> instance,
            Int32 position, Int32 other)
        {
            String word = Word(instance, position, other);
            return word.ToLower();
        }

        public String Suffix(SemiCRFExample<string, string, Sentence> instance,
            Int32 position, Int32 other)
        {

            String word = Word(instance, position, other);
            return Suffix(word, other);
        }

        public String WordType(SemiCRFExample<string, string, Sentence> instance,
            Int32 position, Int32 other)
        {
            String word = Word(instance, position, other);
            return WordType(word);
        }

        /// <summary>
        /// Returns the last length characters, or the whole word when it is not longer: ("running",
        /// 3) gives "ing", and ("go", 3) gives "go".
        /// </summary>
        public String Suffix(String word, Int32 length)
        {
            if (word.Length <= length)
                return word;
            return word.Substring(word.Length - length);
        }

        public String WordType(String word)
        {
            // Collapses letters to a shape: Latin and Cyrillic (А–Я, а–я) upper case become X,
            // lower case becomes x, digits become D, and other characters stay. "Ivan2" becomes
            // "XxxxD" and "U.S." becomes "X.X.".
            word = Regex.Replace(word, "[A-Z]", "X");
            word = Regex.Replace(word, "[a-z]", "x");

            word = Regex.Replace(word, "[А-Я]", "X");
            word = Regex.Replace(word, "[а-я]", "x");

            word = Regex.Replace(word, "[0-9]", "D");
            return word;
        }

        /// <summary>
        /// Runs one extractor over every token of the segment and puts a colon after each result. A
        /// two-token segment whose wiki tags are PER and PER gives "PER:PER:".
        /// </summary>
        private String AllFeats(GetFeature extractor, Int32 otherParam,
            SemiCRFExample<string, string, Sentence> instance)
        {
            StringBuilder res = new StringBuilder();
            for (int position = instance.startPosition; position <= instance.startPosition + instance.length - 1; position++)
            {
                res.Append(extractor(instance, position, otherParam));
                res.Append(":");
            }
            return res.ToString();
        }

        /// <summary>
        /// As an iterator, nothing here runs, including the cache reset, until the caller starts
        /// enumerating.
        /// </summary>
        public IEnumerable<string> GetBoolFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            // Resets the cache whenever a different sentence object arrives, because cached
            // entries are keyed only by position.
            if (!(object.ReferenceEquals(instance.context.otherContext, m_lastPair)))
            {
                ClearCache(instance.context.otherContext);
                m_lastPair = instance.context.otherContext;

            }


            // Target entity whose span is exactly this segment; when it is null, all wiki features
            // are skipped.
            Entity entity = instance.context.otherContext.GetTargetEntityByIndex(instance.startPosition, instance.length);
            // Wiki-features
            if (entity != null)
            {
                // The three agreement flags carry no label, so they are produced only for non-O
                // labels.
                if (instance.currentLabel != @"O")
                {

                    if (instance.currentLabel.Equals(entity.GetTagByWiki()))
                    {

                        yield return "Wiki-tag-match";


                    }
                    if(instance.currentLabel.Equals(entity.globalTaggerTag))
                    {

                        yield return "Wikiglobal-tag-match";


                    }
                    if (entity.globalTagProbs.ContainsKey(instance.currentLabel))
                    {

                        yield return "Wikiglobal-possible-tag";


                    }


                }
                yield return "Wikitarget" + entity.GetTagByWiki() + @"&" + instance.currentLabel;
                if(m_minFeatures == false)
                { 
                yield return "Wikiglobal" + entity.globalTaggerTag + "&" + instance.currentLabel;

                }
              


            }

            // The segment's first word must be non-empty here, since its first character is read.
            if (m_minFeatures == false && instance.currentLabel != @"O")
            {
                var first = Word(instance, instance.startPosition, 0);

                if (char.IsUpper(first[0]))
                {
                    yield return "First-w-upper";

                }

                if (char.IsNumber(first[0]) && instance.currentLabel.Equals("DATE"))
                {

                    yield return "First-w-num-date";

                }
            }

            // Everything below is skipped when only the base entity features are wanted.
            if (m_baseEntityFeaturesOnly == true)
                yield break;

            yield return @"LenLab=" + instance.length + @"&" + instance.currentLabel;

            // Indexes RawTgtTags directly instead of going through WikiTag, so the whole segment
            // must lie inside the sentence.
            var firstTag = instance.context.otherContext.RawTgtTags[instance.startPosition];
            var lastTag = instance.context.otherContext.RawTgtTags[instance.startPosition + instance.length - 1];

            yield return "FWWikiTag=" + firstTag + @"&" + instance.currentLabel;
            yield return "LWWikiTag=" + lastTag + @"&" + instance.currentLabel;


            for (int position = instance.startPosition; position <= instance.startPosition + instance.length - 1; position++)
            {
                var word = Word(instance, position, 0);

                yield return "WLenLab=" + word.Length + @"&" + instance.currentLabel;

                String tempFeat = "WT=";
                String wordType = "";

                // computed once per position and kept in memory
                if ((wordType = Value(tempFeat, position)) == null)
                {
                    wordType = this.WordType(instance, position, 0);
                    Add(tempFeat, position, wordType);
                }
                yield return "WT=" + wordType + @"&" + instance.currentLabel;

                var wtag = WikiTag(instance, position, 0);


                yield return "WWikiTag=" + wtag + @"&" + instance.currentLabel;

                foreach (Int32 length in clengths)
                {
                    var cname = JClusterName(instance, position, length);
                    yield return "BC" + length + "=" + cname + @"&" + instance.currentLabel;
                }

                yield return "JC=" + JCluster(instance, position, 0) + @"&" + instance.currentLabel;

                yield return "ISBRACKET=" + IsBracket(this.Word(instance, position, 0)) + @"&" + instance.currentLabel;
            }

            // Negative offsets count back from the segment's first token, positive ones forward
            // from its last. For start 3 and length 2, -1 and -2 look at positions 2 and 1, and +1
            // and +2 at 5 and 6. The offset prefixes each feature name, as in "-1WLenLab".
            int[] positions = new int[] { -1, -2, 1, 2 };

            foreach (var prev in positions)
            {

                int position = instance.startPosition;

                if (prev > 0)
                    position = instance.startPosition + instance.length - 1;

  
                var posi = position + prev;

             
                {

                    // An out-of-range neighbour yields a sentinel token, so its reported length is
                    // 5.
                    var wlen = Word(instance, posi, 0).Length;
                    yield return prev + "WLenLab=" + wlen + @"&" + instance.currentLabel;
                }

                foreach (Int32 length in clengths)
                {
                        var cname = JClusterName(instance, posi, length);
                    yield return prev + "BC" + length + "=" + cname + @"&" + instance.currentLabel;
                }


                {

                        var wtag = WikiTag(instance, posi, 0);

 
                     yield return prev + "WWikiTag=" + wtag + @"&" + instance.currentLabel;

                }

                yield return prev + "ISBRACKET=" + IsBracket(this.Word(instance, posi, 0)) + @"&" + instance.currentLabel;

            }




            {
                foreach (var length in clengths)
                {
                    // Whole-segment patterns: cluster prefixes, wiki tags and full clusters of all
                    // tokens, each joined by AllFeats.
                    var pcat = AllFeats(this.JClusterName, length, instance);
                    yield return "PC" + length + "=" + pcat + @"&" + instance.currentLabel;
                }

                {
                    String wts = AllFeats(this.WikiTag, 0, instance);
                    yield return "AllWikiTag=" + wts + @"&" + instance.currentLabel;
                }

                {
                    String jcs = AllFeats(this.JCluster, 0, instance);

                    yield return "PJC=" + jcs + @"&" + instance.currentLabel;
                }

            }

        }

        /// <summary>
        /// True when the string contains any round, curly or square bracket anywhere, not only when
        /// the whole token is a bracket.
        /// </summary>
        public bool IsBracket(string str)
        {

            String[] regex = new string[] { "(", ")", "{", "}", "[", "]" };

            foreach (var test in regex)
            {

                if(str.Contains(test))
                {

                    return true;
                
                }
            
            }

            return false;

        }
        /// <summary>
        /// When the segment matches a target entity, yields that entity's probability for the
        /// current label as "global-prob". It always yields the segment length as "Len", and yields
        /// nothing when m_minFeatures is set. It does not use the position cache.
        /// </summary>
        public IEnumerable<RealFeature> GetRealFeatures(
            SemiCRFExample<string, string, Sentence> instance)
        {
            if (!m_minFeatures)
            {

                Entity entity = instance.context.otherContext.GetTargetEntityByIndex(
                    instance.startPosition, instance.length);

                if (entity != null)
                {
                    var prob = entity.GetProb(instance.currentLabel);

                    yield return new RealFeature(@"global-prob", prob);
                }

                yield return new RealFeature(@"Len", instance.length);

            }
 
            yield break;

        }
    }
}
