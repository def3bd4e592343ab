/*
 * Finds subordinate clauses in a text and returns them as character ranges. The text is split into
 * sentence strings, and each one is analysed on its own. For a single sentence under the word
 * limit, the constituency tree is produced on a separate thread with a bounded wait, and its SBAR
 * nodes are turned into word ranges. Those ranges are shifted by the word count of earlier
 * sentences. They are then mapped to character positions through the tokens of one whole-text
 * analysis. A single timeout clears IsEnabled, which stops clause extraction for this instance
 * from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Research.Nlp;

namespace LearningTools.Nlp.GrammarService
{
    public class DorrovikSplatConstituencyTreeService : DorrovikSplatServiceBase, IConstituencyTreeService
    {
        /// <summary>
        /// Runs on the thread pool with the invariant culture. The first call for a language also
        /// runs the warm-up pass in OnInitialize before extracting.
        /// </summary>
        public async Task<List<TextRange>> ExtractSubordinateClausesAsync(Language lang, string text, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                Initialize(lang);
                return ExtractSubordinateClausesNoInitialize(lang, text);
            });
        }

        /// <summary>
        /// The clause word indices count words across all sentences, so they index the flattened
        /// word list of the whole-text analysis. EndWordIndex is exclusive. For example, with words
        /// at offsets 0 (length 3), 4 (length 5) and 10 (length 2), the range 1..3 gives start 4
        /// and last word 2 ending at 12, so the length is 8.
        /// </summary>
        private List<TextRange> ExtractSubordinateClausesNoInitialize(Language lang, string text)
        {
            // Split text to sentences
            var allSentences = DorrovikSplatSentenceService.SplitTextIntoSentences(lang, text);

            // Extract subordinate clauses from all sentences
            var subordinateClausesRelativeToSentence = ExtractSubordinateClausesForSplitText(lang, allSentences);
            var sentences = DorrovikSplatSentenceService.ExtractSentencesAndWordPositions(
                CreateAnalysisBag(lang, text));

            var output = new List<TextRange>();
            if (sentences != null && subordinateClausesRelativeToSentence != null)
            {
                var allWords = sentences.SelectMany(s => s.Words).ToList();
                // If the per-sentence word indices don't line up with the whole-text tokens, the
                // lookup throws, and the caller gets an empty list rather than a partial one.
                try
                {
                    foreach (var c in subordinateClausesRelativeToSentence)
                    {
                        var range = new TextRange()
                        {
                            StartIndex = allWords[c.StartWordIndex].StartIndex,
                        };
                        range.Length = (allWords[c.EndWordIndex - 1].StartIndex + allWords[c.EndWordIndex - 1].Length) - range.StartIndex;
                        output.Add(range);
                    }
                }
                catch (Exception)
                {
                    return new List<TextRange>();
                }
            }

            return output;
        }

        /// <summary>
        /// Turns sentence-relative word ranges into text-relative ones. For example, if the first
        /// sentence has 7 words, a clause at 2..5 in the second sentence becomes 9..12.
        /// </summary>
        private List<WordRange> ExtractSubordinateClausesForSplitText(Language lang, IEnumerable<string> allSentences)
        {
            int wordCountBeforeThisSentence = 0;
            var output = new List<WordRange>();

            // Extract subordinate clauses from all sentences
            foreach (var sentence in allSentences)
            {
                var parsed = AnalyzeShortText(lang, sentence);
                int wordCountInOutput = 0;
                if (parsed.Sentences != null && parsed.Sentences.Count >= 1)
                {
                    // Words are counted even when no clauses were extracted, such as for long or
                    // multi-sentence strings, so that the offsets for later sentences stay
                    // aligned.
                    wordCountInOutput = parsed.Sentences[0].Words.Count;
                    if (parsed.SubordinateClauses != null)
                    {
                        output.AddRange(from constituency in parsed.SubordinateClauses
                            select new WordRange()
                            {
                                StartWordIndex = constituency.StartWordIndex + wordCountBeforeThisSentence,
                                EndWordIndex = constituency.EndWordIndex + wordCountBeforeThisSentence
                            })
                            ;
                    }
                }
                wordCountBeforeThisSentence += wordCountInOutput;
            }

            return output;
        }

        /// <summary>
        /// Holds the result of analysing one sentence string. SubordinateClauses stays null when
        /// clause extraction was skipped or failed.
        /// </summary>
        public struct AnalyzedText
        {
            public List<SentenceInText> Sentences { get; set; }
            public List<WordRange> SubordinateClauses { get; set; }
        }

        private AnalyzedText AnalyzeShortText(Language lang, string text)
        {
            var bag = CreateAnalysisBag(lang, text);
            // Extract sentences
            var sentences = DorrovikSplatSentenceService.ExtractSentences(bag);

            List<WordRange> subordinateClausesOutput = null;

            // If more than one sentence - ignore them.
            if (sentences != null && sentences.Count == 1 && sentences[0].Words.Count < Settings.Instance.ReadingComprehensionWordCountLimit)
            {
                subordinateClausesOutput = ExtractSubordinateClauses(bag, lang);
            }

            return new AnalyzedText()
            {
                Sentences = sentences,
                SubordinateClauses = subordinateClausesOutput
            };
        }

        /// <summary>
        /// Once cleared by a timeout, it is never set back in this class, so later calls return
        /// empty clause lists.
        /// </summary>
        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// Captures the bracketed tree that follows "TOP " up to the closing characters at the very
        /// end of the analysis string.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ConstituencyTreeRegex =
            new System.Text.RegularExpressions.Regex("TOP (\\(.*\\))\\)\"]$");

        /// <summary>
        /// Returns an empty list when the service is disabled or no tree is found in the string.
        /// Returns null when no tree string was produced or something threw, and callers treat null
        /// as no clauses.
        /// </summary>
        private List<WordRange> ExtractSubordinateClauses(IAnalysisBag bag, Language lang)
        {
            if (!IsEnabled)
            {
                return new List<WordRange>();
            }

            try
            {
                string rawConstituencyTree = null;
                var thread = new Thread((() =>
                {
                    // Exceptions are swallowed so that a failed analysis just leaves
                    // rawConstituencyTree null.
                    try
                    {
                        // The culture is set again because a new thread does not take the culture
                        // set on the thread that created it.
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                        rawConstituencyTree = bag.Demand(new AnalysisName("Constituency_Tree"));
                    }
                    catch (Exception)
                    {
                    }
                }));

                thread.Start();
                // During the warm-up in OnInitialize the language is not yet marked as
                // initialized, so the first, slow pass waits without a limit and cannot disable
                // the service.
                if (IsInitialized(lang))
                {
                    // On timeout the worker thread is left running, and this call continues with
                    // whatever value rawConstituencyTree holds.
                    if (!thread.Join(Settings.Instance.ReadingComprehensionTimeout))
                    {
                        // Timeout: the analysis is too slow, so stop trying to extract subordinate clauses.
                        IsEnabled = false;
                    }
                }
                else
                {
                    thread.Join(); // Wait for it to finish
                }

                if (rawConstituencyTree != null)
                {
                    var matches = ConstituencyTreeRegex.Matches(rawConstituencyTree);

                    if (matches.Count == 0)
                    {
                        return new List<WordRange>();
                    }
                    var rawString = matches[0].Groups[1].Value;

                    // Counts leaf words in tree order, starting at 0 for this sentence.
                    int rollingIndex = 0;
                    var output = ExtractSubordinateClausesFromConstituencyTree(rawString, ref rollingIndex);
                    return output;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses one "(LABEL rest)" node recursively. Any string that doesn't match, such as a
        /// bare word, advances rollingIndex by one and yields nothing. An SBAR range starts at the
        /// word count before its children and ends, exclusively, after them. In "(S (NP (PRP I))
        /// (VP (VBD said) (SBAR (IN that) (S (NP (PRP it)) (VP (VBD rained))))))", the SBAR gives
        /// 2..5. Nested clauses are added before the clauses that contain them.
        /// </summary>
        private static List<WordRange> ExtractSubordinateClausesFromConstituencyTree(string rawString, ref int rollingIndex)
        {
            var output = new List<WordRange>();

            // Extract symbol and the rest of the string
            // Rest of the string is either 1 string, or composed of 1 or more constituencies strings
            var regex = new System.Text.RegularExpressions.Regex("^\\(([A-Z\\.]+) (.+)\\)$");
            var matches = regex.Matches(rawString);
            if (matches.Count == 0)
            {
                rollingIndex++;
                return new List<WordRange>();
            }

            var match = matches[0];
            var symbol = match.Groups[1].Value;

            // The constituencies
            var constituencies = new List<string>();
            var str = match.Groups[2].Value;
            int constituencyStartIndex = 0;
            int count = 0;
            // When rest does not start with a bracket, it is a single word, which the recursive
            // call counts.
            if (str[0] != '(')
            {
                constituencies.Add(str);
            }
            else
            {
                // Splits rest into its top-level bracketed children by tracking bracket depth.
                // Text between the children, such as spaces, is skipped.
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i] == '(')
                    {
                        if (count == 0)
                        {
                            constituencyStartIndex = i;
                        }
                        count++;
                    }
                    if (str[i] == ')')
                    {
                        count--;

                        if (count == 0)
                        {

                            constituencies.Add(str.Substring(constituencyStartIndex, i - constituencyStartIndex + 1));
                        }
                    }
                }
            }
            int startIndex = -1;
            if (symbol == "SBAR")
            {
                startIndex = rollingIndex;
            }
            foreach (var constituency in constituencies)
            {
                var constetuencyOutput = ExtractSubordinateClausesFromConstituencyTree(constituency, ref rollingIndex);
                output.AddRange(constetuencyOutput);
            }

            if (symbol == "SBAR")
            {
                output.Add(new WordRange()
                {
                    StartWordIndex = startIndex,
                    EndWordIndex = rollingIndex,
                });
            }

            return output;
        }

        /// <summary>
        /// Runs under the initialization lock before the language is added to the initialized list,
        /// so this pass takes the unbounded-wait path in ExtractSubordinateClauses.
        /// </summary>
        protected override void OnInitialize(Language lang, string text)
        {
            base.OnInitialize(lang, text);

            // Do one pass of analysis so first real pass will run faster
            ExtractSubordinateClausesNoInitialize(lang, DorrovikSplatLanguagesHelper.InitializitionText[lang]);
        }
    }
}
