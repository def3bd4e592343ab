/*
 * Tags whitespace-split sentences with a conditional random field model trained from a file of
 * tagged lines. Train reads each line, splits it into parallel token and tag arrays with
 * CmmPosTagger.SplitTokensAndTags, pairs them up, and hands the list of sentences to a new CRFN of
 * the requested order. TagSentence and TagSequence decode with ViterbiTag on that model, so Train
 * must run first, because _crfTagger stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.MachineLearning.ConditionalRandomField;

namespace Common.Tagging
{
    [Serializable]
    public class CRFPosTagger 
    {
        private CRFN<string, string> _crfTagger = null;

        public string TagSentence(string sIn, string sSeparator)
        {
            // An input with no tokens returns an empty string before the model is touched.
            string[] rgTokens = Common.Text.WhitespaceTokenize.TokenizeToArray(sIn);
            if (rgTokens.Length == 0)
                return string.Empty;
            string[] rgTags = TagSequence(rgTokens);

            if (rgTokens.Length != rgTags.Length)
                throw new Exception("Number of tags and tokens do not match");

            // The capacity is only a hint: the input length plus about six characters per token
            // for the separator, tag and space.
            StringBuilder sbTagged = new StringBuilder(sIn.Length + rgTags.Length * 6);

            for (int i = 0; i < rgTokens.Length; i++)
            {
                sbTagged.Append(rgTokens[i]);
                sbTagged.Append(sSeparator);
                sbTagged.Append(rgTags[i]);
                sbTagged.Append(" ");
            }
            // Drops the trailing space added after the last pair, so "a/DT b/NN " becomes "a/DT
            // b/NN"; the empty-input check above keeps the length at one or more.
            return sbTagged.ToString(0, sbTagged.Length - 1);
        }

        public string[] TagSequence(string[] rgTokens)
        {
            List<string> lTags;
            lTags = _crfTagger.ViterbiTag(rgTokens.ToList<string>());
            return lTags.ToArray();
        }

        public void Train(string inputFile, int order, MachineLearning.ConditionalRandomField.IPredicateExtractor<string> featureExtractor)
        {
            List<List<Pair<string, string>>> lTaggedInput = new List<List<Pair<string, string>>>();

            ReformatInput(inputFile, lTaggedInput);

            // Each call to Train replaces any earlier model.
            _crfTagger = new CRFN<string, string>(order);
            _crfTagger.Train(lTaggedInput, featureExtractor, "<S>", "</S>", "<s>", "</s>");
        }

        private static void ReformatInput(string inputFile, List<List<Pair<string, string>>> lTaggedInput)
        {
            // Each line of the file becomes one sentence of (token, tag) pairs, kept in token
            // order.
            foreach (string sIn in Common.IO.FileEnum.GetLines(inputFile))
            {
                string[] rgTokens;
                string[] rgTags;

                Common.Tagging.CmmPosTagger.SplitTokensAndTags(sIn, out rgTokens, out rgTags);

                List<Pair<string, string>> lCurrent = new List<Pair<string, string>>();

                for (int c = 0; c < rgTokens.Length; c++)
                {
                    lCurrent.Add(new Pair<string, string>(rgTokens[c], rgTags[c]));
                }
                lTaggedInput.Add(lCurrent);
            }
        }
    }
}
