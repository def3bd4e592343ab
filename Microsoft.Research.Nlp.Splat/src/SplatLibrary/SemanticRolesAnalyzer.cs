/*
 * Produces PropBank-style semantic role labels for English text. It reads two earlier analyses
 * from the bag, the PennTreebank3 tokens and the constituency tree strings, and passes each
 * sentence's tokens and tree to the labeler built from the model directory. Each sentence yields
 * one formatted string and one score per proposition. Both lists are written back to the bag under
 * two separate analysis names. The nested factory is exported for discovery and lists both names
 * for English, so one analyzer instance answers for either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using Common.Text;
using Microsoft.Research.Nlp;
using Microsoft.Research.Nlp.Analyzers;
using SemanticRoleLabeler;
using TokenInfo = Common.Text.TreebankToker.TokenInfo;

namespace Microsoft.Research.Nlp.Analyzers
{
    class SemanticRolesAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Both names are yielded by Name and by Factory.Analyses, and Analyze provides both in a
        /// single pass.
        /// </summary>
        private static readonly AnalysisName roles = new AnalysisName("Semantic_Roles", "PropBank", "srlauthor");
        private static readonly AnalysisName scores = new AnalysisName("Semantic_Roles_Scores", "PropBank", "srlauthor");

        /// <summary>
        /// The factory passes modelDir combined with "SemanticRoles" as dir.
        /// </summary>
        internal SemanticRolesAnalyzer(string dir)
        {
            m_srl = new SemanticRoleLabeler.SemanticRoleLabeler(dir, false);
        }

        #region IAnalyzer Members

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
                yield return roles;
                yield return scores;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tok = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            // sentIdx walks this list in step with the sentence loop, so entry i is used as the
            // tree of the i-th sentence of the tokenization.
            var constituency = StringSerialization.Deserialize<List<string>>(b.Demand(new AnalysisName("Constituency_Tree", "PennTreebank3")));
            int sentIdx = 0;
            var roleAnalysis = new List<List<string>>();
            var scoresAnalysis = new List<List<double>>();
            foreach (var sent in tok)
            {
                var input = b.Input.Substring(sent.Offset, sent.Len);
                // Each token becomes a TokenInfo with its normalized form and an end-exclusive
                // span; offset 4 with length 3 gives 4..7.
                var toks = sent.Tokens.Select(tok1 => new TokenInfo { LexicalItem = tok1.NormalizedToken, OriginalSpan = new Range<int>(tok1.Offset, tok1.Offset+tok1.Len) }).ToList();
                // Argument token indices that come back index into toks, which holds only this
                // sentence's tokens.
                var props = m_srl.PropositionsFromTree(b.Input, constituency[sentIdx++], toks);
                var res = new List<string>();
                // Scores are added in proposition order, so scoresAnalysis[i][k] belongs to
                // roleAnalysis[i][k].
                scoresAnalysis.Add(props.Select(pred => pred.Score).ToList());
                foreach (var pred in props)
                {
                    var build = new StringBuilder();
                    // Stays null when no argument is labeled "Pred", and the concatenation below
                    // then yields only the bracketed argument list.
                    string verb = null;

                    build.Append("[");
                    bool first = true;
                    foreach (var x in pred.Arguments)
                    {
                        if (string.CompareOrdinal(x.Label, "Pred") == 0)
                        {
                            // The predicate is kept out of the bracket and placed in front of it
                            // as min-max/word.
                            verb = x.Tokens.Min + "-" + x.Tokens.Max + "/" + toks[x.Tokens.Min].LexicalItem;
                            for (int j = x.Tokens.Min + 1; j < x.Tokens.Max; j++)
                                verb = verb + "_" + toks[j].LexicalItem;
                        }
                        else
                        {
                            if (first == true)
                            {
                                first = false;
                            }
                            else
                            {
                                build.Append(", ");
                            }

                            // Each other argument becomes Label=min-max/word_word, with tokens Min
                            // through Max joined by underscores and entries separated by commas;
                            // for "The cat ate the fish" with A0 0..1, Pred 2..2 and A1 3..4 the
                            // result is 2-2/ate[A0=0-1/The_cat, A1=3-4/the_fish].
                            build.AppendFormat("{0}={1}-{2}/{3}", x.Label, x.Tokens.Min, x.Tokens.Max, toks[x.Tokens.Min].LexicalItem);

                            for (int j = x.Tokens.Min + 1; j <= x.Tokens.Max; j++)
                                build.AppendFormat("_{0}", toks[j].LexicalItem);
                        }
                    }
                    build.Append("]");
                    res.Add(verb + build);
                }
                roleAnalysis.Add(res);
            }

            // Both are nested lists: the outer level is per sentence and the inner level is per
            // proposition.
            b.Provide(scores, StringSerialization.Serialize(scoresAnalysis));
            b.Provide(roles, StringSerialization.Serialize(roleAnalysis));
        }

        #endregion

        /// <summary>
        /// Exported through MEF so the host can find it; CreateAnalyzer ignores language and looks
        /// only in the SemanticRoles subfolder of modelDir.
        /// </summary>
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<String, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create("en", roles);
                    yield return Tuple.Create("en", scores);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SemanticRolesAnalyzer(System.IO.Path.Combine(modelDir, "SemanticRoles"));
            }
        }

        /// <summary>
        /// Created once in the constructor and reused for every Analyze call.
        /// </summary>
        SemanticRoleLabeler.SemanticRoleLabeler m_srl;
    }
}
