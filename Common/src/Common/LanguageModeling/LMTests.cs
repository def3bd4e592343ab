/*
 * Command-line diagnostics for ARPA language models: each entry point takes a model path, gets the
 * model through LoadLM, and then scores input from the console or a test file. DebugLM scores each
 * console line as one n-gram sequence. CalcPerp sums sentence log-probabilities over a file and
 * turns them into perplexity. CompareLMs passes two models of the same order to a shared
 * comparison routine. EvalOrders beam-searches word orderings of each short line, sorts each
 * result into correct, search error or model error, and keeps running totals and BLEU. The static
 * cache is keyed by the path string, so a second call with the same path reuses the model already
 * loaded.
 */
using System;
using System.Collections.Generic;
using Common.Utils;

namespace Common.LanguageModeling
{
    public class LMTests
    {
        /// <summary>
        /// Keyed by the exact path string passed to LoadLM. Entries are never removed, so every
        /// model loaded stays in memory for the life of the process.
        /// </summary>
        public static Dictionary<string, ILanguageModel> s_cache =
            new Dictionary<string, ILanguageModel>();

        public static void DebugLM(string sLM)
        {
            ILanguageModel LM = LoadLM(sLM);

            string sLine;
            // Console.ReadLine returns null at end of input, which ends the loop.
            while ((sLine = Console.ReadLine()) != null)
            {
                // The line is tokenized against the model's own vocabulary and scored as one
                // sequence. The second column is log10, so p = 0.001 prints log(p) = -3.
                double dProb = LM.NGramProbability(Common.Text.VocabUtils.TokenizeToArray(sLine, LM.Vocab));
                Console.WriteLine("p = {0:0.000000}, log(p) = {1:0.000000}", dProb, Math.Log10(dProb));
            }
        }

        public static void CalcPerp(string sLM, string sTestFile)
        {
            ILanguageModel LM = LoadLM(sLM);

            double totalLogprob = 0.0;
            int totalTokenCount = 0;

            foreach (string sLine in IO.FileEnum.GetLines(sTestFile))
            {
                // Tokens come from plain whitespace splitting here, not from the model's
                // vocabulary as in DebugLM.
                var tokens = Text.WhitespaceTokenize.Tokens( sLine);
                totalLogprob += LanguageModelUtils.SentenceLogprob(LM, tokens);
                // Counts every whitespace token of the line, and this total becomes the perplexity
                // denominator at the end.
                foreach (string token in tokens)
                    totalTokenCount++;
            }

            Logger.WriteLine("Total logprob: {0}", totalLogprob);
            Logger.WriteLine("Perplexity: {0}", LanguageModelUtils.LogprobToPerplexity(totalLogprob, totalTokenCount));
        }

        public static void CompareLMs(string sLM1, string sLM2, string sTestFile)
        {
            ILanguageModel LM1 = LoadLM(sLM1);
            ILanguageModel LM2 = LoadLM(sLM2);

            // Differing orders stop the whole process with exit code 1 rather than throwing.
            if (LM1.NGramOrder != LM2.NGramOrder)
            {
                Logger.WriteLine("n-gram order differs between the two models; bailing.");
                Environment.Exit(1);
            }

            string s = sTestFile;
            Logger.WriteLine(">>>>>>> {0}", s);
            LanguageModelUtils.CompareModels(LM1, LM2, s);
            Logger.WriteLine();
            Logger.WriteLine();
        }

        public static void EvalOrders(string sLM, string sTestFile)
        {
            ILanguageModel LM = LoadLM(sLM);

            int linenumber = 0;
            int searchErrors = 0;
            int modelErrors = 0;
            double loss = 0.0;
            Random rnd = new Random(1);

            MT.BLEU.BleuFeatures bleu = new MT.BLEU.BleuFeatures(4);

            foreach (string strLine in IO.FileEnum.GetLines(sTestFile))
            {
                ++linenumber;

                // The cast requires LM.Vocab to be the concrete Text.Vocab; any other
                // implementation throws InvalidCastException here.
                var vocab = (Text.Vocab)LM.Vocab;
                int[] tokens = Text.VocabUtils.TokenizeToArray(strLine, vocab);
                // Lines of more than 15 tokens are skipped, but linenumber has already been
                // incremented, so they still count in the printed Total.
                if (tokens.Length > 15)
                    continue;

                Logger.WriteLine();
                Logger.WriteLine("({0})", linenumber);
                OrderingBeamSearch searcher = new OrderingBeamSearch(LM);
                // A null comparer gives the searcher's default ranking. The AntiComparer inverts
                // that ranking so the same search returns the worst orderings first.
                List<OrderingBeamSearch.Candidate> sbest = searcher.BestOrderings(tokens, null);
                List<OrderingBeamSearch.Candidate> sworst =
                    searcher.BestOrderings( tokens, new OrderingBeamSearch.AntiComparer<OrderingBeamSearch.Candidate>());
                double dOrigScore = LanguageModelUtils.SentenceLogprob(LM, tokens, false);

                // The best ordering is the BLEU hypothesis and the untouched input line is its
                // only reference.
                bleu.Add(new MT.BLEU.BleuFeatures(4, sbest[0].TargetString, new string[] { strLine },
                    MT.BLEU.BleuFeatures.ReferenceLength.Shortest));

                Logger.WriteLine("Orig : {0:0.000}\t{1}", dOrigScore, strLine);
                Logger.WriteLine("Best : {0}", sbest[0]);
                Logger.WriteLine("Worst: {0}", sworst[0]);

                // An exact string match counts as correct. If the original order outscores the
                // search result, the search missed a better ordering. If the search result
                // outscores it while differing, the model prefers a wrong order, and the score gap
                // is added to loss. Equal scores with different strings fall through to the last
                // branch.
                if (sbest[0].TargetString == strLine) { Logger.WriteLine(" --> looks correct."); }
                else if (dOrigScore > sbest[0].Score) { Logger.WriteLine(" --> Search error."); ++searchErrors; }
                else if (sbest[0].Score > dOrigScore) { Logger.WriteLine(" --> Model error."); ++modelErrors; loss += sbest[0].Score - dOrigScore; }
                else { Logger.WriteLine(" --> This is odd..."); }

                // Totals are cumulative and are printed after every evaluated line, not once at
                // the end.
                Logger.WriteLine("Total        : {0}", linenumber);
                Logger.WriteLine("Search errors: {0}", searchErrors);
                Logger.WriteLine("Model errors : {0}", modelErrors);
                Logger.WriteLine("Loss         : {0}", loss);
                Logger.WriteLine("BLEU         :{0}", bleu);
                Logger.WriteLine("=========================");
            }
        }

        /// <summary>
        /// The model is built on the first request for a path, inside a Timer labelled with that
        /// path, and every later request returns the cached instance.
        /// </summary>
        public static ILanguageModel LoadLM(string sLM)
        {
            if (!s_cache.ContainsKey(sLM))
            {
                using (Timer t = new Timer("Loading ARPA LM " + sLM))
                {
                    s_cache[sLM] = new Common.LanguageModeling.ArpaLM(sLM);
                }
            }

            return s_cache[sLM];
        }
    }
}
