/*
 * Tags word sequences with a hidden Markov model loaded from two text files. The constructor fills
 * two vocabularies, a per-word list of tag emission probabilities and a transition matrix, which
 * the decoding methods only read afterwards. Each decoding method calls CreateHMM to build a
 * SimpleHMM for one sentence, decodes it by Viterbi, by posterior mode or by Gibbs sampling, and
 * maps tag indices back to strings through m_vTags. Tagger drives this from standard input,
 * printing probabilities and comparing each prediction with the gold tags on the same line.
 */
namespace Common.Tagging
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Text;

    using Common;
    using Common.Collections;
    using Common.Utils;
    using Common.LinearAlgebra;
    using Common.IO;
    using Common.Text;

    using Common.Numeric;
    using Common.MachineLearning;

    public class HMMTagger
    {
        /// <summary>
        /// Inference modes Tagger can use; s_tt holds the active one.
        /// </summary>
        private enum TagType { ExactViterbi, ExactMPM, GibbsMPM, GibbsFinal }

        /// <summary>
        /// Unless assigned, this holds the enum default, ExactViterbi, and that is the branch
        /// Tagger takes.
        /// </summary>
        private static TagType s_tt;

        #region Main
        public static void Tagger()
        {
            // Initialize the HMM Tagger with some transition and emission probabilities
            string[] rgsArgs = new string[] { "C:\\dorrovik\\proj\\tools\\cdntag\\enu\\data\\trans.matrix", "C:\\dorrovik\\proj\\tools\\cdntag\\enu\\data\\emis.matrix" };
            // The model is loaded once and reused for every input line.
            HMMTagger ht = new HMMTagger(rgsArgs[0], rgsArgs[1]);

            // print accuracy statistics?
            bool bPrintAccuracy = false;
            bool bTotalAccuracy = true;


            // When set, each line also gets a sampled distribution of Hamming distance between the
            // predicted tags and posterior samples.
            bool bPrintExtraProbbAndLoss = true;

            string sInputLine;
            // A fixed seed makes the Gibbs-based output repeatable across runs on the same input.
            IRandom r = new MersenneTwister(1);

            int iTotal = 0;
            int iCorrect = 0;

            // loop over input lines via Stdin
            while ((sInputLine = Console.ReadLine()) != null)
            {   
                List<string> lsInputPairs;
                List<string> lsTags;
                // split the input line into words and tags
                SplitLine(sInputLine, out lsInputPairs, out lsTags);

                double dViterbiLogprob, dSequenceLogprob, dPosteriorLogprob;
                List<string> tags;

                // choose an inference method depending on the input
                switch (s_tt)
                {
                    case TagType.ExactViterbi:
                        tags = ht.ViterbiTags(lsInputPairs, out dViterbiLogprob, out dSequenceLogprob);
                        Console.WriteLine("P(x,y)          = {0:0.000000}, log = {1:0.000000}", Math.Exp(dViterbiLogprob), dViterbiLogprob);
                        Console.WriteLine("P(x)            = {0:0.000000}, log = {1:0.000000}", Math.Exp(dSequenceLogprob), dSequenceLogprob);
                        // P(x,y) / P(x) is the probability of the chosen tags given the words;
                        // subtracting the logs before exp keeps the ratio from underflowing the
                        // way each term alone can on long sentences.
                        Console.WriteLine("P(x,y) / P(x)   = {0:0.000000}", Math.Exp(dViterbiLogprob - dSequenceLogprob));
                        break;
                    case TagType.ExactMPM:
                        // In this branch dViterbiLogprob receives the joint log probability of the
                        // posterior-mode tags, not of a Viterbi path.
                        tags = ht.MPMTags(lsInputPairs, out dViterbiLogprob, out dSequenceLogprob, out dPosteriorLogprob);
                        Console.WriteLine("Posterior prod  = {0:0.000000}, log = {1:0.000000}", Math.Exp(dPosteriorLogprob), dPosteriorLogprob);
                        Console.WriteLine("P(x,y)          = {0:0.000000}, log = {1:0.000000}", Math.Exp(dViterbiLogprob), dViterbiLogprob);
                        Console.WriteLine("P(x)            = {0:0.000000}, log = {1:0.000000}", Math.Exp(dSequenceLogprob), dSequenceLogprob);
                        Console.WriteLine("P(x,y) / P(x)   = {0:0.000000}", Math.Exp(dViterbiLogprob - dSequenceLogprob));
                        break;

                    case TagType.GibbsFinal:
                        tags = ht.LastGibbs(lsInputPairs, r, 100);
                        break;
                    case TagType.GibbsMPM:
                        tags = ht.GibbsMPM(lsInputPairs, r, 100, 100);
                        break;
                    default:
                        throw new Exception("Unknown tagger type!");
                }

                if (bPrintExtraProbbAndLoss)
                {
                    // 10000 burn-in sweeps, then 10000 samples taken every 20 sweeps: 210000
                    // sweeps per line.
                    List<double> ld = ht.GibbsMPMProbb(lsInputPairs, tags, r, 10000, 10000, 20);

                    Console.WriteLine("Hamming loss distrib: ");
                    // The last bin also holds every larger distance, hence its >= label.
                    for (int i = 0; i < ld.Count - 1; i++)
                    {
                        Console.Write("  P(l={0})={1}", i, ld[i]);
                    }
                    Console.WriteLine("  P(l>={0})={1}", ld.Count - 1, ld[ld.Count - 1]);
                }

                // output the input line
                Console.WriteLine("input     : {0}", ListToString(lsInputPairs));
                Console.WriteLine("true tags : {0}", ListToString(lsTags));
                Console.WriteLine("predicted : {0}", ListToString(tags));

                iTotal += tags.Count;
                for (int i = 0; i < tags.Count; i++)
                {
                    // Token-level accuracy; both lists come from the same line, so index i in each
                    // refers to the same word.
                    if (tags[i] == lsTags[i]) { iCorrect++; }
                }

                if (bPrintAccuracy)
                {
                    Console.WriteLine("Accuracy = {0:00.00} = {1} / {2}", 100.0 * iCorrect / iTotal, iCorrect, iTotal);
                }
            }

            if (bTotalAccuracy)
            {
                Console.WriteLine("Final accuracy = {0:00.00} = {1} / {2}", 100.0 * iCorrect / iTotal, iCorrect, iTotal);
            }
        }
        #endregion

        /// <summary>
        /// Each space-separated token must be word|tag and its first two pieces are used, so cat|NN
        /// gives word cat and tag NN; runs of spaces yield no empty tokens.
        /// </summary>
        private static void SplitLine(string s, out List<string> lsWords, out List<string> lsTags)
        {
            lsWords = new List<string>();
            lsTags = new List<string>();

            foreach (string s_tok in s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] rgs_eachSplit = s_tok.Split('|');
                lsWords.Add(rgs_eachSplit[0]);
                lsTags.Add(rgs_eachSplit[1]);
            }
        }

        /* constructs list string out of list<string> */
        public static string ListToString<T>(List<T> lt)
        {
            // Formats as "[ a b ]"; an empty list gives "[ ]".
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            foreach (T t in lt)
            {
                sb.AppendFormat(" {0}", t);
            }
            sb.Append(" ]");
            return sb.ToString();
        }

        #region Members

        /// <summary>
        /// Map tag and word strings to the integer indices the model structures use.
        /// </summary>
        private Vocab m_vTags = new Vocab();
        private Vocab m_vToks = new Vocab();
        /// <summary>
        /// Word index to (tag index, probability) pairs from the emission file, already converted
        /// from log to linear probability.
        /// </summary>
        private Dictionary<int, List<Pair<int, double>>> m_dictEmission = new Dictionary<int, List<Pair<int, double>>>();
        private List<double> m_ldInitial = new List<double>();
        private List<double> m_ldFinal = new List<double>();
        /// <summary>
        /// Rows and columns are tag indices: the row is the tag moved from, the column the tag
        /// moved to.
        /// </summary>
        private Matrix<double> m_mdTransition;
        #endregion

        #region Models and Emission Probs
        /* Reads in a transition matrix file and an emission matrix file.
         * Emission file ==> Word \t Tag|LogProb \t Tag|LogProb ...
         * Transition file ==> header row of tags, then FromTag \t Prob \t Prob ... */
        public HMMTagger(string sTransitionMatrix, string sEmissionMatrix)
        {
            /* Reads in the EMISSION file and calls exp() on each log probability. Each word
             * maps to a list of (tag, probability) pairs. */
            foreach (string sLine in FileEnum.GetLines(sEmissionMatrix))
            {
                string[] rgsSplit = sLine.Split('\t');
                // The first field is the word; the rest are tag|logprob pairs.
                int iRegardingWord = m_vToks[rgsSplit[0]];
                
		for (int i = 1; i < rgsSplit.Length; i++)
                {
                    string[] rgs_each = rgsSplit[i].Split('|');
                    int iNextWord = m_vTags[rgs_each[0]];
                    double dProb = Math.Exp(double.Parse(rgs_each[1]));

                    List<Pair<int, double>> ldAtFigIndex;
                    if (!m_dictEmission.TryGetValue(iRegardingWord, out ldAtFigIndex))
                    {
                        m_dictEmission[iRegardingWord] = ldAtFigIndex = new List<Pair<int, double>>();
                    }

                    ldAtFigIndex.Add(new Pair<int, double>(iNextWord, dProb));
                }
            }


   	    /* Reads in the TRANSITION file and stores the transition probs in a matrix.
   	     * rgiTagIndices maps each column of the header row to its tag index. */
            // transition probs
            string[] rgsLines = System.IO.File.ReadAllLines(sTransitionMatrix);
            // Header fields from index 1 are tags; rgiTagIndices maps each column to its tag
            // index, and slot 0, the row-label column, stays unused.
            string[] rgsTags = rgsLines[0].Split('\t');
            int[] rgiTagIndices = new int[rgsTags.Length];
            for (int i = 1; i < rgsTags.Length; i++)
            {
                rgiTagIndices[i] = m_vTags[rgsTags[i]];
            }
            // Sized by the tag count once the emission file and header are read, so row labels
            // must be tags already seen there.
            m_mdTransition = new Matrix<double>(m_vTags.Count, m_vTags.Count);
            for (int i = 1; i < rgsLines.Length; i++)
            {
                string[] rgs_split = rgsLines[i].Split('\t');
                int iTag1 = m_vTags[rgs_split[0]];
                for (int j = 1; j < rgs_split.Length; j++)
                {
                    // Values are read as plain probabilities, not logs, and a floor of 1e-20
                    // divided by the tag count is added so no listed transition is exactly zero;
                    // with 10 tags the floor is 1e-21.
                    m_mdTransition[iTag1, rgiTagIndices[j]] = double.Parse(rgs_split[j]) * 1 + 1e-20 / m_vTags.Count;
                }
            }

            // HACK: cheat and set the initial and final probabilities to uniform
            for (int i = 0; i < m_mdTransition.Rows; i++)
            {
                // Initial and final probabilities are uniform at 1/Rows; with 10 tags each is 0.1.
                m_ldFinal.Add(1.0 / m_mdTransition.Rows);
                m_ldInitial.Add(1.0 / m_mdTransition.Rows);
            }
        }
        #endregion
        
        /// <summary>
        /// Posterior-mode decoding: chooses each position's most probable tag, and reports the data
        /// log probability, the joint log probability of the chosen tags and the sum of their log
        /// posteriors.
        /// </summary>
        public List<string> MPMTags(List<string> lsToks, out double dSeqLogprob, out double dDataLogprob, out double dPostLogprob)
        {
            List<int> liVisible;
            SimpleHMM hmm = CreateHMM(lsToks, out liVisible);
            Matrix<double> mdPost;
            List<int> liTags = hmm.MaxPosteriorModeDecoder(liVisible, out mdPost);
            dPostLogprob = 0;

            dDataLogprob = hmm.DataLogprob(liVisible);
            dSeqLogprob = hmm.JointDataSeqLogprob(liVisible, liTags);

            // Each row of mdPost is one token position and is normalized to sum to one before the
            // chosen tag's log is added: a row of 2 and 6 becomes 0.25 and 0.75, and choosing the
            // second adds log 0.75.
            for (int r = 0; r < mdPost.Rows; r++)
            {
                double dSum = 0;
                for (int c = 0; c < mdPost.Cols; c++)
                {
                    dSum += mdPost[r, c];
                }
                for (int c = 0; c < mdPost.Cols; c++)
                {
                    mdPost[r, c] /= dSum;
                }
                dPostLogprob += Math.Log(mdPost[r, liTags[r]]);
            }

            List<string> ls_tags = new List<string>(liTags.Count);
            foreach (int iTag in liTags)
            {
                ls_tags.Add(m_vTags[iTag]);
            }

            return ls_tags;
        }

        #region WHICH ARE TAGS?
        /// <summary>
        /// Viterbi decoding: returns the tag sequence from ViterbiHidden along with the log
        /// probability it reports and the data log probability.
        /// </summary>
        public List<string> ViterbiTags(List<string> lsToks, out double dViterbiLogprob, out double dDataLikelihood)
        {
            List<int> liVisible;
            SimpleHMM hmm = CreateHMM(lsToks, out liVisible);

            dDataLikelihood = hmm.DataLogprob(liVisible);
            List<int> liTags = hmm.ViterbiHidden(liVisible, out dViterbiLogprob);

            List<string> ls_tags = new List<string>(liTags.Count);
            foreach (int iTag in liTags)
            {
                ls_tags.Add(m_vTags[iTag]);
            }

            return ls_tags;
        }

        [CLSCompliant(false)]
        public List<double> GibbsMPMProbb(List<string> lsToks, List<string> lsMpm, IRandom r, int iBurnIn, int iSamples, int iSampleFreq)
        {
            // Five bins for Hamming distances 0 to 4, where bin 4 also counts larger distances.
            List<double> ld_loss_distrib_unnorm = new List<double>();
            for(int i = 0; i < 5; i++) {
		ld_loss_distrib_unnorm.Add(0);
	    }

            List<int> mpm = new List<int>(lsMpm.Count);
            foreach (string s in lsMpm)
            {
                mpm.Add(m_vTags[s]);
            }

            List<int> li_visible;
            SimpleHMM hmm = CreateHMM(lsToks, out li_visible);
            double d_logprob;
            // The chain starts from the Viterbi path rather than a random state.
            List<int> li_hidden = hmm.ViterbiHidden(li_visible, out d_logprob);
            Matrix<int> diff_counts = new Matrix<int>(lsToks.Count, hmm.HiddenStates);

            // do burn in
            for (int i = 0; i < iBurnIn; i++)
            {
                hmm.GibbsSampleHiddenValues(li_visible, li_hidden, r);
            }

            // do sampling
            for (int i = 0; i < iSamples; i++)
            {
                // iSampleFreq sweeps run between recorded samples, spacing them apart in the
                // chain.
                for (int j = 0; j < iSampleFreq; j++)
                {
                    hmm.GibbsSampleHiddenValues(li_visible, li_hidden, r);
                }
		//number different
		int numdiff = 0;
                // Hamming distance from the reference tags: for reference A B C and sample A D E
                // it is 2, and a distance of 7 is capped into bin 4.
                for(int k = 0; k < mpm.Count; k++) {
			if(mpm[k] != li_hidden[k])
				numdiff++;
		}
		if(numdiff >= ld_loss_distrib_unnorm.Count)
			numdiff = ld_loss_distrib_unnorm.Count - 1;
		ld_loss_distrib_unnorm[numdiff] = ld_loss_distrib_unnorm[numdiff] + 1;
            }

	    //normalizing add up to one
	    double denom = 0;
	    // The total equals iSamples, since each sample adds one to exactly one bin, so the
	    // normalized bins sum to one.
	    for(int t = 0; t < ld_loss_distrib_unnorm.Count; t++) {
		denom = denom + ld_loss_distrib_unnorm[t];
	    }
            //normalize
	    for(int u = 0; u < ld_loss_distrib_unnorm.Count; u++) {
		ld_loss_distrib_unnorm[u] = ld_loss_distrib_unnorm[u] / denom;
	    }

            return ld_loss_distrib_unnorm;
        }

	/// <summary>
	/// Returns the tag sequence held after iIterations sweeps from the Viterbi path, with no
	/// averaging over samples.
	/// </summary>
	[CLSCompliant(false)]
	public List<string> LastGibbs(List<string> lsToks, IRandom r, int iIterations) 
	{
		List<int> rgiVisible;
		SimpleHMM hmm = CreateHMM(lsToks, out rgiVisible);
		double logprob;
		List<int> rgiHidden = hmm.ViterbiHidden(rgiVisible, out logprob);
		for(int i = 0; i < iIterations; ++i) 
        	{
			hmm.GibbsSampleHiddenValues(rgiVisible, rgiHidden, r);
		}

		List<string> finalTag = new List<string>(rgiHidden.Count);
		foreach (int iTag in rgiHidden)
            	{
                	finalTag.Add(m_vTags[iTag]);
            	}

		return finalTag;
	}

        /// <summary>
        /// Approximates posterior-mode decoding by counting, over iSamples sweeps after burn-in,
        /// how often each position holds each tag, then taking the most frequent tag per position.
        /// </summary>
        [CLSCompliant(false)]
        public List<string> GibbsMPM(List<string> lsToks, IRandom r, int iBurnIn, int iSamples)
        {
            List<int> rgiVisible;
            SimpleHMM hmm = CreateHMM(lsToks, out rgiVisible);
            double logprob;
            List<int> rgiHidden = hmm.ViterbiHidden(rgiVisible, out logprob);
            Matrix<int> counts = new Matrix<int>(lsToks.Count, hmm.HiddenStates);

            // do burn in
            for (int i = 0; i < iBurnIn; i++)
            {
                hmm.GibbsSampleHiddenValues(rgiVisible, rgiHidden, r);
            }

            // do sampling
            for (int i = 0; i < iSamples; i++)
            {
                hmm.GibbsSampleHiddenValues(rgiVisible, rgiHidden, r);
                for (int j = 0; j < rgiHidden.Count; j++)
                {
                    // counts is positions by tags; a sample is recorded after every sweep, with no
                    // spacing.
                    ++counts[j, rgiHidden[j]];
                }
            }

            // pick mode of each distribution
            List<string> ls_final_tags = new List<string>(rgiHidden.Count);
            for (int i = 0; i < rgiHidden.Count; i++)
            {
                int iArgMaxIndex = -1;
                int iArgMaxValue = 0;
                for (int j = 0; j < hmm.HiddenStates; j++)
                {
                    int iValue = counts[i, j];
                    // The strict comparison keeps the lowest tag index among tied counts.
                    if (iValue > iArgMaxValue)
                    {
                        iArgMaxIndex = j;
                        iArgMaxValue = iValue;
                    }
                }
                ls_final_tags.Add(m_vTags[iArgMaxIndex]);
            }

            return ls_final_tags;
        }
        #endregion

        /// <summary>
        /// Builds a SimpleHMM for one sentence. The visible states are the positions 0 to n-1
        /// rather than word indices, and column i of the emission matrix holds token i's tag
        /// probabilities, so the model fits this sentence only.
        /// </summary>
        public SimpleHMM CreateHMM(List<string> lsToks, out List<int> liVisible)
        {
            Matrix<double> mdEmission = new Matrix<double>(m_mdTransition.Rows, lsToks.Count);
            liVisible = new List<int>(lsToks.Count);

            for (int i = 0; i < lsToks.Count; i++)
            {
                liVisible.Add(i);

                List<Pair<int, double>> ldEmissionIndex;
                // Looks up the lowercased token; when it has no emission list the <UNK> entry is
                // used instead, so the emission file must contain a <UNK> line.
                if (!m_dictEmission.TryGetValue(m_vToks[lsToks[i].ToLower()], out ldEmissionIndex))
                {
                    ldEmissionIndex = m_dictEmission[m_vToks["<UNK>"]];
                }
                foreach (Pair<int, double> pd_tokindex in ldEmissionIndex)
                {
                    mdEmission[pd_tokindex.First, i] = pd_tokindex.Second;
                }
            }

            SimpleHMM hmm = new SimpleHMM();
            hmm.EmissionProbs = mdEmission;
            // Initial, final and transition data are assigned from the tagger's fields, the same
            // ones every sentence's model receives.
            hmm.FinalProbs = m_ldFinal;
            hmm.InitialProbs = m_ldInitial;
            hmm.VisibleStates = liVisible.Count;
            hmm.HiddenStates = m_mdTransition.Rows;
            hmm.TransitionProbs = m_mdTransition;

            return hmm;
        }
    }
}
