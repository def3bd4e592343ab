/*
 * Turns analysis results into sentences and words, and splits raw text into sentence strings.
 * Sentences and word offsets come from the "Tokens" JSON analysis. Parts of speech come from the
 * "POS_Tags" JSON, which is laid out as one array per sentence with one tag per word.
 * SplitTextIntoSentences breaks the text at line breaks, analyses each paragraph separately, and
 * pads the pieces so they keep their place in the text. Failures in the analysis readers produce
 * null or empty lists instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Research.Nlp;
using Newtonsoft.Json;
using static Microsoft.Research.Nlp.Tokenization;

namespace LearningTools.Nlp.GrammarService
{
    public class DorrovikSplatSentenceService : DorrovikSplatServiceBase, ISentenceService
    {
        public async Task<List<SentenceInText>> ExtractSentencesAsync(Language lang, string text, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                Initialize(lang);
                return ExtractSentences(CreateAnalysisBag(lang, text));
            });
        }

        /// <summary>
        /// Returns an empty list if tokenizing fails, and the sentences without parts of speech if
        /// tagging fails. Tags are matched to words by sentence and word index.
        /// </summary>
        internal static List<SentenceInText> ExtractSentences(IAnalysisBag bag)
        {
            var sentences = ExtractSentencesAndWordPositions(bag);
            if (sentences == null)
            {
                return new List<SentenceInText>();
            }
            var posAnalysis = ExtractWordRolesInSentences(bag);
            if (posAnalysis == null)
            {
                return sentences;
            }
            for (int s = 0; s < posAnalysis.Length; s++)
            {
                for (int w = 0; w < posAnalysis[s].Length; w++)
                {
                    sentences[s].Words[w].PartOfSpeech = SplatPosToNlpPos(posAnalysis[s][w]);
                }
            }
            return sentences;
        }

        /// <summary>
        /// Returns null on any failure, including a missing analysis or unparsable JSON.
        /// </summary>
        internal static List<SentenceInText> ExtractSentencesAndWordPositions(IAnalysisBag bag)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                return JsonConvert.DeserializeObject<List<Sentence>>(
                    bag.Demand(new AnalysisName("Tokens"))
                    ).Select(TokenizedSentence2Sentence).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string[][] ExtractWordRolesInSentences(IAnalysisBag bag)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                return JsonConvert.DeserializeObject<string[][]>(bag.Demand(new AnalysisName("POS_Tags")));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each line-break character before a non-empty line becomes one leading space on that
        /// line's first piece. For example, "Ab\r\nCd" splits into "Ab", "" and "Cd", and yields
        /// "Ab" and "  Cd". Empty lines at the end are counted but never emitted.
        /// </summary>
        internal static IEnumerable<string> SplitTextIntoSentences(Language lang, string text)
        {
            // Set thread locale to the invariant culture to prevent problems with analyzers
            System.Threading.Thread.CurrentThread.CurrentCulture =
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            // Split text to paragraphs
            var paragraphSeparators = text.Split('\n', '\r');
            var allSentences = new List<string>();
            int numEmptyParagraphsToPersist = 0;
            for (int i = 0; i < paragraphSeparators.Length; i++)
            {
                var paragraph = paragraphSeparators[i];
                if (paragraph.Length == 0)
                {
                    // Keep empty paragraphs
                    numEmptyParagraphsToPersist++;
                    continue;
                }

                // The break that separates this paragraph from the previous piece is counted here.
                // Empty pieces from "\r\n" pairs and blank lines were already counted above.
                var persistNull = i > 0; // New lines
                if (persistNull)
                {
                    numEmptyParagraphsToPersist++;
                }

                paragraph = new string(' ', numEmptyParagraphsToPersist) /* keep index right */ + paragraph;
                numEmptyParagraphsToPersist = 0;

                // First, divide paragraph to sentences
                var sentences = SplitParagraphIntoSentences(CreateAnalysisBag(lang, paragraph));

                if (sentences != null)
                {
                    // Extract sentences
                    int lastEndIndex = 0;
                    // Each piece runs from the end of the previous piece, so the gap before a
                    // sentence stays with it, and the last piece runs to the paragraph end. For
                    // example, "  Hi. Yo." with sentences at 2 (length 3) and 6 (length 3) gives "
                    // Hi." and " Yo.".
                    for (int j = 0; j < sentences.Count; j++)
                    {
                        var sentence = sentences[j];

                        // Add empty spaces as necessary
                        var startIndex = sentence.StartIndex - lastEndIndex;

                        int length;
                        if (j == (sentences.Count - 1)) // If this is this last sentence
                        {
                            length = paragraph.Length - lastEndIndex;
                        }
                        else
                        {
                            length = sentence.Length + startIndex;
                        }

                        allSentences.Add(paragraph.Substring(lastEndIndex, length));

                        lastEndIndex += length;
                    }
                }
                else
                {
                    allSentences.Add(paragraph);
                }
            }

            return allSentences;
        }

        internal static List<SentenceInText> SplitParagraphIntoSentences(IAnalysisBag bag)
        {
            return ExtractSentences(bag);
        }

        /// <summary>
        /// Only the first two characters of a tag are looked up, so a longer tag maps the same as
        /// its two-letter prefix, for example "NNS" as "NN". Null or unmapped tags give Unknown.
        /// </summary>
        private static PartOfSpeech SplatPosToNlpPos(string splatPos)
        {
            if (splatPos == null)
            {
                return PartOfSpeech.Unknown;
            }

            if (splatPos.Length > 2)
            {
                splatPos = splatPos.Substring(0, 2);
            }

            PartOfSpeech output;
            if (!DorrovikSplatLanguagesHelper.PartsOfSpeech.TryGetValue(splatPos, out output))
            {
                return PartOfSpeech.Unknown;
            }

            return output;
        }

        /// <summary>
        /// Copies the sentence and token offsets and lengths as given by the tokenizer analysis.
        /// </summary>
        private static SentenceInText TokenizedSentence2Sentence(Sentence sentence)
        {
            return new SentenceInText()
            {
                Length = sentence.Len,
                StartIndex = sentence.Offset,
                Words = sentence.Tokens.Select(Token2Word).ToList()
            };
        }

        private static WordInText Token2Word(TokenInfo token)
        {
            return new WordInText()
            {
                Length = token.Len,
                StartIndex = token.Offset,
                Normalized = token.NormalizedToken,
                RawToken = token.RawToken
            };
        }
    }
}
