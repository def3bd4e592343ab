using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using Microsoft.Research.Nlp.Analyzers;
using Common.Parsing;
using Common;
using Common.CoReference;


namespace Microsoft.Research.Nlp.Analyzers
{
    /// <summary>
    /// Finds mentions in the Penn parse trees, groups them into coreference chains and provides the
    /// chains.
    /// </summary>
    public class CoRefAnalyzer : IAnalyzer
    {
        private MentionFinder m_mentionFinder;
        
        private Resolver m_Resolver;

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new CoRefAnalyzer(Path.Combine(modelDir, "CoRef"));
            }
        }


        public CoRefAnalyzer(string sModelDir)
        {
            
            // The mention finder loads from modelDir/CoRef.
            m_mentionFinder = new MentionFinder(sModelDir);
            m_Resolver = new Resolver(); 
        }

        public IEnumerable<string> Languages { get { yield return "en"; } }
        private static readonly AnalysisName name = new AnalysisName("CoRef", "PennTreebank3", "UsingMentionsAndHeadFinder");

        public IEnumerable<AnalysisName> Name { get { yield return name; } }

        public CollinsHeads m_headFinder = new CollinsHeads();

        public void Analyze(IAnalysisBag b)
        {
            List<CoReferenceChain> coRefChainsOutput = new List<CoReferenceChain>();
            var dTokenObject = StringSerialization.Deserialize<Tokenization>(b.Demand(SharedAnalysisNames.Tokens));  //finding number of sentences, to account for EOS
            List<string> strParse = StringSerialization.Deserialize<List<string>>(b.Demand(SharedAnalysisNames.PennParser)); //list of parse trees, one per sentence

            List<ParseTree> ParsedTrees = new List<ParseTree>(); 

            //Process the string parses for each sentence for co-ref, create parse trees
            foreach (string treebankstr in strParse)
            {
                ParseTree tree = new ParseTree(treebankstr);
                // Heads are marked on every tree before any tree reaches the mention finder.
                m_headFinder.IdentifyHeads(tree);
                ParsedTrees.Add(tree); 
            }

            //COREFERENCE RESOLUTION
            var strReplacementTokens = new List<List<string>>();
            
            // The out argument replaces the list made above.
            List<NP> strNPList = m_mentionFinder.GetMentions(ParsedTrees, out strReplacementTokens);   //gets a list of NPs with their NP attributes
            
            List<List<NP>> strChains = m_Resolver.GetRefChains(strNPList);  //Takes the list of NPs and returns them in Chains grouped by co-reference (Chains represent coref clusters)

            foreach (List<NP> chain in strChains)
            {
                CoReferenceChain corefchain = new CoReferenceChain();
                foreach (NP np in chain)
                {

                    var corefnode = new CoReferenceChain.CoReferenceNode();
                    // For example, if sentences 0 and 1 have 5 and 7 tokens, a mention in sentence
                    // 2 at offset 15 gets 15 - 12 = 3. The earlier counts are summed again for
                    // each mention.
                    corefnode.StartTokenOffset = np.offset - dTokenObject.TakeWhile((s, index) => index < np.sentId).Sum(s => s.Tokens.Count());//converting fron NP offset (ignoring EOS tags) to Tokenization.json offset (including EOS tags)
                    corefnode.LengthInTokens = np.Length; 
                    corefchain.Add(corefnode);
                    // Setting this after Add still reaches the stored node, since CoReferenceNode
                    // is a class.
                    corefnode.Sentence = np.sentId;
                }

                coRefChainsOutput.Add(corefchain);
            }



            // There is one chain per group the resolver returns, in its order.
            b.Provide(name, StringSerialization.Serialize(coRefChainsOutput));
        }

        /// <summary>
        /// Example: "end.[1]" becomes "end . {1}". Every "]" is replaced, including ones not
        /// preceded by ".[".
        /// </summary>
        private static string WikiPreprocess(string text)
        {
            string processed = string.Empty;

            // brackets denote citations in Wikipedia, add space seperation
            processed = text.Replace(".[", " . {");
            processed = processed.Replace("]", "}");

            return processed;
        }
    }
}
