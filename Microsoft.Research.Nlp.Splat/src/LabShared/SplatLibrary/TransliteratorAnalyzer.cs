/*
 * Transliterates an input string between katakana and romanized text and reports the ten best
 * candidates as percentages. The constructor loads two MLETransliterator models, one for katakana
 * to roman and one for roman to katakana. Analyze picks a model with a character-range test,
 * converts the decoder scores into a softmax distribution, and provides the formatted lines under
 * a single name.
 */
using Common.Collections;
using Common.Morph;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class TransliteratorAnalyzer : IAnalyzer
    {
        private MLETransliterator m_xlit;
        private MLETransliterator m_EngToKatXLit;
        private double smoothingFactor = 0.01;

        private static readonly AnalysisName name = new AnalysisName("Katakana_Transliterator", "Katakana_to_English", "Perceptron");

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            public IEnumerable<System.Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return System.Tuple.Create("en", name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new TransliteratorAnalyzer(Path.Combine(modelDir, "KatakanaTransliterator"));
            }
        }

        public TransliteratorAnalyzer(string modelDir)
        {
            string kata2rom = Path.Combine(modelDir, "kata2rom");

            string rom2kata = Path.Combine(modelDir, "rom2kata");

            m_xlit = new MLETransliterator();
            m_xlit.Load(kata2rom);

            // Decode by Eng2Kat transliterator
            m_EngToKatXLit = new MLETransliterator();
            m_EngToKatXLit.Load(rom2kata);
        }

        public IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var inputString = b.Input;

            List<string> ret = new List<string>();
            // The range test below uses strict bounds, so an empty string fails Any and goes to
            // the roman-to-katakana model, as does any string with a character at or above U+30FE.
            List<Pair<string, double>> decodingOutput = null;

            // Coarse-level analysis : 3 character classes {hiragana, katakana, roman}
            if (inputString.ToCharArray().Any((char c) => c > '\u30A1') && inputString.ToCharArray().All((char c) => c < '\u30FE'))
            {
                // Katakana

                decodingOutput = m_xlit.Decode(inputString, 10);
            }
            else
            {
                // Hiragana or Roman

                decodingOutput = m_EngToKatXLit.Decode(inputString, 10);
            }

            // Scores become a softmax scaled by smoothingFactor: scores of -100 and -200 give
            // exp(-1) = 0.368 and exp(-2) = 0.135, which sum to 0.503.
            double sumOfProb = 0;

            foreach (var pair in decodingOutput)
            {
                sumOfProb += System.Math.Exp(this.smoothingFactor * pair.Second);
            }

            foreach (var pair in decodingOutput)
            {
                // Continuing the example, the lines read 73.11% and 26.89%; with an empty decoder
                // result both loops are skipped and an empty list is provided.
                double prob = System.Math.Exp(this.smoothingFactor * pair.Second) / sumOfProb;
                ret.Add(string.Format("{0:0.00}%: {1}", prob * 100, pair.First));
            }

            // provide output
            b.Provide(name, (StringSerialization.Serialize(ret)));
        }
    }
}
