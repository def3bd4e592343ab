using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.IO;
using Common.MachineLearning.ConditionalRandomField;

namespace Common.NamedEntityRecognition
{
    /// <summary>
    /// The kinds of named entity, CoNLL style.
    /// </summary>
    public enum NamedEntityType
    {
        NOT_A_NAMED_ENTITY,
        PERSON,
        LOCATION,
        ORGANIZATION,
        MISC,
    }

    /// <summary>
    /// Tags the words of a sentence with the kind of named entity each is part of, with a linear-chain CRF
    /// over the word predicates that NERPredOptions chooses.
    /// </summary>
    [Serializable]
    public class NamedEntityTagger
    {
        private const string Outside = "O";
        private readonly CRF<string, string> m_crf = new CRF<string, string>();
        private readonly NERPredOptions m_options;

        public NamedEntityTagger(NERPredOptions options)
        {
            m_options = options;
        }

        /// <summary>
        /// Trains on a corpus of one sentence a line, each word followed by "|" and its tag: O outside entities,
        /// else the name of a NamedEntityType (John|PERSON lives|O in|O Paris|LOCATION .|O).
        /// </summary>
        public void Train(string corpusFile)
        {
            var sentences = new List<List<Pair<string, string>>>();
            foreach (string line in FileEnum.GetLines(corpusFile))
            {
                string[] words, tags;
                Common.Tagging.CmmPosTagger.SplitTokensAndTags(line, out words, out tags);
                // Blank lines yield no words and are left out, so no empty sequence reaches
                // training.
                if (words.Length > 0)
                    sentences.Add(words.Select((w, i) => new Pair<string, string>(w, tags[i])).ToList());
            }
            m_crf.Train(sentences, new PredicateExtractor(m_options), "<S>", "</S>", "<s>", "</s>");
        }

        public List<NamedEntityType> GetNamedEntityTags(List<string> words)
        {
            // An empty sentence returns an empty list without calling the CRF.
            if (words.Count == 0)
                return new List<NamedEntityType>();
            // "O" maps to NOT_A_NAMED_ENTITY. Any other tag must match a NamedEntityType name
            // exactly, or Enum.Parse throws.
            return m_crf.ViterbiTag(words).Select(tag => tag == Outside
                ? NamedEntityType.NOT_A_NAMED_ENTITY : (NamedEntityType)Enum.Parse(typeof(NamedEntityType), tag)).ToList();
        }

        /// <summary>
        /// The predicates of each word: itself, its shape, its first and last letters, its capital and hyphen, and
        /// the words beside it with their shapes; each step between words has one predicate.
        /// </summary>
        [Serializable]
        private class PredicateExtractor : IPredicateExtractor<string>
        {
            private readonly NERPredOptions m_options;

            public PredicateExtractor(NERPredOptions options)
            {
                m_options = options;
            }

            public void ExtractPredicates(List<string> seq, out List<string>[] nodePredicates, out List<string>[] edgePredicates)
            {
                nodePredicates = new List<string>[seq.Count];
                edgePredicates = new List<string>[seq.Count];
                for (int t = 0; t < seq.Count; t++)
                {
                    // Every position, the marks included, gets the same single constant edge
                    // predicate.
                    edgePredicates[t] = new List<string> { "bias" };
                    // the first and last words are the sentence's start and stop marks
                    nodePredicates[t] = new List<string>();
                    // The marks get an empty node predicate list.
                    if (t == 0 || t == seq.Count - 1)
                        continue;
                    string w = seq[t];
                    var preds = new List<string> { "bias" };
                    if (m_options.UseWord)
                        preds.Add("w=" + w.ToLowerInvariant());
                    if (m_options.UseWordShape)
                        preds.Add("s=" + Shape(w));
                    // Adds prefixes and suffixes of lengths 1 up to CharNGrams, capped at the
                    // word's length. For "Paris" with CharNGrams 2 this gives p=p, x=s, p=pa,
                    // x=is.
                    for (int n = 1; n <= m_options.CharNGrams && n <= w.Length; n++)
                    {
                        preds.Add("p=" + w.Substring(0, n).ToLowerInvariant());
                        preds.Add("x=" + w.Substring(w.Length - n).ToLowerInvariant());
                    }
                    // t == 1 is the first real word, whose capital may come from its sentence
                    // position alone, so it gets its own predicate.
                    if (m_options.UseInitCapital && w.Length > 0 && char.IsUpper(w[0]))
                        preds.Add(t == 1 ? "cap-first" : "cap");
                    if (m_options.UseHyphen && w.Contains("-"))
                        preds.Add("hyphen");
                    // At t == 1 the previous word is the start mark, and at the last real word the
                    // next word is the stop mark.
                    if (t > 0 && m_options.UsePrevWord)
                        preds.Add("pw=" + seq[t - 1].ToLowerInvariant());
                    if (t > 0 && m_options.UsePrevWordShape)
                        preds.Add("ps=" + Shape(seq[t - 1]));
                    if (t + 1 < seq.Count && m_options.UseNextWord)
                        preds.Add("nw=" + seq[t + 1].ToLowerInvariant());
                    if (t + 1 < seq.Count && m_options.UseNextWordShape)
                        preds.Add("ns=" + Shape(seq[t + 1]));
                    nodePredicates[t] = preds;
                }
            }

            // X for capitals, x for small letters, d for digits, other characters as they are; runs kept to one
            private static string Shape(string w)
            {
                var sb = new StringBuilder();
                foreach (char c in w)
                {
                    // For example, "McDonald-2" gives "XxXx-d".
                    char s = char.IsUpper(c) ? 'X' : char.IsLower(c) ? 'x' : char.IsDigit(c) ? 'd' : c;
                    if (sb.Length == 0 || sb[sb.Length - 1] != s)
                        sb.Append(s);
                }
                return sb.ToString();
            }
        }
    }
}
