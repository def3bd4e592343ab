/*
 * Builds an extractive summary by picking sentences greedily by word frequency. Summarize turns
 * the input sentences into relative frequencies of their non-stopword tokens. SummarizeMultiple
 * computes those frequencies once from a background set and gives each list its own copy.
 * FillSummary scores every candidate, takes the best one, and squares the frequencies of that
 * sentence's words so sentences covering the same words fall in rank. It then rescores the rest
 * until i_sumsize sentences are chosen or no candidates remain. Tokens come from splitting on
 * spaces; stopwords are matched after lowercasing, while counts keep each token's original case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class SBSummarizer
    {
        // int i_sumsize    maximum number of sentences in the summary
        private int i_sumsize;

        // double d_lengthpenalty    length penalty factor, typically 0.4...0.8, 0.8
        //  means that the desired size depends on the length of sentences,
        //  whereas 0.4 is close to the fixed size scheme
        private double d_lengthpenalty;

        // stopword set, compared against lowercased tokens
        private HashSet<string> di_stopwords;

        /// <summary>
        /// Per-sentence working record: Words holds the sentence's non-stopword tokens in order
        /// with duplicates kept, and Score is rewritten on every rescoring pass.
        /// </summary>
        private struct SentStats
        {
            public double Score;
            public List<string> Words;
            public string Sentence;
        }

        /// <summary>
        /// Orders by descending Score so the best candidate lands at index 0; List.Sort is not
        /// stable, so the order among equal scores is not fixed.
        /// </summary>
        private class ScoreSorter : IComparer<SentStats>
        {
            public int Compare(SentStats x, SentStats y)
            {
                if (x.Score > y.Score)
                    return -1;
                else if (x.Score < y.Score)
                    return 1;
                else
                    return 0;
            }
        }
        private ScoreSorter scoreSorter;

        // normalization
        private char[] blank = new char[] {' '};

        /// <summary>
        /// Stopwords are looked up with the lowercased token under the set's default comparer, so
        /// entries must be lowercase to match; a null sequence makes the HashSet constructor throw.
        /// </summary>
        public SBSummarizer(int i_initSumsize, double d_initLengthPenalty, IEnumerable<string> stopwords)
        {
            this.i_sumsize = i_initSumsize;
            this.d_lengthpenalty = d_initLengthPenalty;
            this.scoreSorter = new ScoreSorter();
            this.di_stopwords = new HashSet<string>(stopwords);
        }

        public List<string> Summarize(List<string> li_sentences)
        {
            Dictionary<string, double> di_wordscores = GetCounts(li_sentences);

            return FillSummary(li_sentences, di_wordscores);
        }

        public List<List<string>> SummarizeMultiple(
            List<string> li_sentences_background, List<List<string>> li_sentencelists_tosum)
        {
            List<List<string>> li_Summaries = new List<List<string>>();
            Dictionary<string, double> di_wordscores = new Dictionary<string, double>();
            // Frequencies come only from the background sentences, so a word that appears only in
            // a list being summarized has no entry and adds nothing to a score.
            Dictionary<string, double> di_background = GetCounts(li_sentences_background);
            for (int i = 0; i < li_sentencelists_tosum.Count; i++)
            {
                List<string> li_sentence = li_sentencelists_tosum[i];
                // A fresh copy per list is needed because FillSummary squares entries in place;
                // sharing one dictionary would let one list's picks lower the word scores for the
                // next list.
                di_wordscores = new Dictionary<string, double>(di_background);

                li_Summaries.Add(FillSummary(li_sentence, di_wordscores));
            }
            return li_Summaries;
        }


        private List<string> FillSummary(List<string> li_sentences, Dictionary<string, double> di_wordscores)
        {

            List<string> li_Summary = new List<string>();
            List<SentStats> li_Candidates = GetInitialCandidates(li_sentences);
            if (li_Candidates.Count == 0)
            {
                return li_Summary;
            }
            ScoreCandidates(li_Candidates, di_wordscores);
            while (li_Summary.Count < i_sumsize)
            {
              if (li_Candidates.Count == 0)
                  break;
              string sent = li_Candidates[0].Sentence;
              // A repeated sentence text is skipped without taking a summary slot, but it is still
              // removed from the candidates below.
              if (!li_Summary.Contains(sent))
              {
                  li_Summary.Add(sent);
                  UpdateProbs(li_Candidates[0], di_wordscores);
              }
              li_Candidates.RemoveAt(0);
              // Rescoring after each step is needed because UpdateProbs has just lowered the
              // scores of the chosen sentence's words.
              ScoreCandidates(li_Candidates, di_wordscores);
            }

            return li_Summary;
        }

        /// <summary>
        /// Returns each non-stopword token's share of all non-stopword tokens, so the values sum to
        /// 1; for "cat cat dog" it yields cat 2/3 and dog 1/3. When every token is a stopword the
        /// dictionary stays empty, so the division by a zero word_count never runs.
        /// </summary>
        private Dictionary<string, double> GetCounts(List<string> li_sentences)
        {
            Dictionary<string, double> di_rt = new Dictionary<string, double>();
            int word_count = 0;
            foreach (var s in li_sentences)
            {
                var tokens = s.Split(blank, StringSplitOptions.RemoveEmptyEntries);
                foreach (var token in tokens)
                {
                    if (!di_stopwords.Contains(token.ToLowerInvariant()))
                    {
                        word_count++;
                        if (di_rt.ContainsKey(token))
                        {
                            ++di_rt[token];
                        }
                        else
                        {
                            di_rt[token] = 1.0;
                        }
                    }
                }
            }

            // Values are rewritten from a copied key array so the loop enumerates a snapshot
            // rather than the dictionary it is writing to.
            string[] keys = new string[di_rt.Keys.Count];
            di_rt.Keys.CopyTo(keys, 0);
            foreach (var k in keys)
            {
                var val = di_rt[k];
                val /= word_count;
                di_rt[k] = val;
            }

            return di_rt;
        }

        /// <summary>
        /// Every sentence becomes a candidate, including one with no non-stopword tokens, which
        /// ScoreSentence then scores as 0.
        /// </summary>
        private List<SentStats> GetInitialCandidates(List<string> li_sentences)
        {
            List<SentStats> li_Cands = new List<SentStats>();

            foreach (var s in li_sentences)
            {
                var tokens = s.Split(blank, StringSplitOptions.RemoveEmptyEntries);
                SentStats ss = new SentStats();
                ss.Words = new List<string>();
                ss.Sentence = s;
                foreach (var token in tokens)
                {
                    if (!di_stopwords.Contains(token.ToLowerInvariant()))
                    {
                        ss.Words.Add(token);
                    }
                }
                li_Cands.Add(ss);
            }

            return li_Cands;
        }


        private void ScoreCandidates(List<SentStats> li_Candidates, Dictionary<string, double> di_wordscores)
        {
            for (int i = 0; i < li_Candidates.Count; ++i)
            {
              // SentStats is a struct, so the indexer returns a copy; the updated copy has to be
              // stored back or the new score is lost.
              SentStats ss_SentStat = li_Candidates[i];
              ss_SentStat.Score = ScoreSentence(ss_SentStat, di_wordscores);
              li_Candidates[i] = ss_SentStat;
            }
            li_Candidates.Sort(scoreSorter);
        }

        /// <summary>
        /// Frequencies are at most 1, so squaring lowers them (0.5 becomes 0.25), favoring
        /// sentences whose words are not yet covered. Each occurrence in Words squares again, so a
        /// word that appears twice goes from p to p to the fourth power.
        /// </summary>
        private void UpdateProbs(SentStats ss_SumSent, Dictionary<string, double> di_wordscores)
        {
            List<string> words = ss_SumSent.Words;
            foreach (var s in words)
            {
                if (di_wordscores.ContainsKey(s))
                {
                    di_wordscores[s] = Math.Pow(di_wordscores[s], 2);
                }
            }
        }

        /// <summary>
        /// Sums the frequencies of the sentence's words, repeats included, and divides by the word
        /// count raised to d_lengthpenalty. Words at 2/3 and 1/3 sum to 1.0, and with a penalty of
        /// 0.5 the score is 1/sqrt(2), about 0.707; a penalty of 1 would give the plain mean.
        /// </summary>
        private double ScoreSentence(SentStats ss, Dictionary<string, double> di_wordscores)
        {
            double d_score = 0;
            if (ss.Words.Count == 0)
                return d_score;
            foreach (var s in ss.Words)
            {
                if (di_wordscores.ContainsKey(s))
                {
                    d_score += di_wordscores[s];
                }
            }
            d_score /= Math.Pow(ss.Words.Count, d_lengthpenalty);

            return d_score;
        }



    }
}
