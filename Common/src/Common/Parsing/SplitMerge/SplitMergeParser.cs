/*
 * Parses sequences of token ids from coarse to fine and trains the split grammars that those
 * parses use. Parsing runs CKY with the coarse grammar, prunes the chart and turns the survivors
 * into a hypergraph. It then rescores and prunes that graph with each fine grammar in turn, reads
 * the best tree with the last grammar and maps it back to treebank form. Training reads bracketed
 * trees into hypergraphs once, then repeats rounds of EM, merging from the second round on, and
 * splitting. It hands each round's expected counts to a writer callback and the list of written
 * files to a config callback. GrammarFromCountFile and SplitMergeEM turn those counts into the
 * grammar file and config that SplitGrammarConfig reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common.Text;
using Common.Utils;
using Common.IO;
using Common.Collections;
using System.Text.RegularExpressions;

namespace Common.Parsing.SplitMerge
{
    public class SplitMergeParser
    {
        public class ParserInput
        {
            /// <summary>
            /// Optional arrays may stay null; Terminals are coarse-vocabulary ids, which are used
            /// again to restore the words of the best parse.
            /// </summary>
            public SplitGrammarConfig Config = null;
            public Int32[] Terminals = null;
            public String[] TagConstraints = null;
            public Boolean[] CannotStart = null;
            public Boolean[] CannotEnd = null;
            public Int64 Index = -1;
        }

        public class ParserResult
        {
            public ParserInput Input = null;
            public ParseTree BestParse = null;
            /// <summary>
            /// A null BestParse means no parse was found, while PackedForest still holds the empty
            /// or pruned graph.
            /// </summary>
            public HyperGraph PackedForest = null;
        }

        public static List<TreebankToker.TokenInfo> TokenizeWithTagConstraints(String s, List<String> tagConstraints)
        {
            // Fills terminals and appends to tagConstraints in lockstep, one entry per token and
            // null for tokens outside a constraint, so the two lists stay parallel; any earlier
            // items in the caller's list are kept.
            List<TreebankToker.TokenInfo> terminals = new List<TreebankToker.TokenInfo>();

            //This method lets nodes that look like this: "$teary JJ$" be turned into
            //teary (JJ) as training data
            Action<String, String, Int32> processNonTagged = (str, constraints, offset) =>
            {
                // '$$' is an escaped dollar and is collapsed before tokenizing; each token that
                // still contains '$' shifts the spans of later tokens by one, so they point back
                // into the uncollapsed string.
                foreach (var term in TreebankToker.TokenizeWithBackpointers(str.Replace("$$", "$")))
                {
                    terminals.Add(new TreebankToker.TokenInfo() { LexicalItem = term.LexicalItem, OriginalSpan = new Range<Int32>(term.OriginalSpan.Min + offset, term.OriginalSpan.Max + offset) });
                    tagConstraints.Add(constraints);

                    if (term.LexicalItem.Contains('$'))
                        offset++;
                }
            };

            int lastNonMatchIndex = 0;
            // Matches '$TAG words$' where neither dollar belongs to a '$$': group 1 is the tag and
            // group 2 the words, and the words are tokenized with the group's own index as the
            // offset.
            Regex tagConstraint = new Regex(@"\$(?!\$)(\S+) ([^$]+)\$(?!\$)");
            foreach (Match m in tagConstraint.Matches(s))
            {
                //Tokenize the stuff up until now without a backpointers
                if (m.Index > lastNonMatchIndex)
                    processNonTagged(s.Substring(lastNonMatchIndex, m.Index - lastNonMatchIndex), null, lastNonMatchIndex);

                // For 'I $JJ teary$ eyes', the match starts at 2 and group 2 is 'teary' at index
                // 6, which gives the tokens I (null), teary (JJ) and eyes (null).
                processNonTagged(s.Substring(m.Groups[2].Index, m.Groups[2].Length), m.Groups[1].Value, m.Groups[2].Index);
                lastNonMatchIndex = m.Index + m.Length;
            }

            // Handles the text after the last match, or the whole string when nothing matches.
            if (lastNonMatchIndex < s.Length)
                processNonTagged(s.Substring(lastNonMatchIndex), null, lastNonMatchIndex);

            return terminals;
        }

        /// <summary>
        /// Created on the first ParseToGraph call and reused by every later parse.
        /// </summary>
        static SparseInsideOutside sio;
        public static ParseTree Coarse2FineParse(Int32[] rgiTerminals, SplitGrammarConfig spgCfg, Int64 iIndex)
        {
            ParserInput input = new ParserInput() { Terminals = rgiTerminals, Config = spgCfg, Index = iIndex };
            // Returns only the best tree, which is null when nothing parses.
            return Coarse2FineParse(input).BestParse;
        }

        public static ParseTree Coarse2FineParse(Int32[] rgiTerminals, Boolean[] rgbCannotStart, Boolean[] rgbCannotEnd, SplitGrammarConfig spgCfg, Int64 iIndex)
        {
            ParserInput input = new ParserInput() { Terminals = rgiTerminals, CannotStart = rgbCannotStart, CannotEnd = rgbCannotEnd, Config = spgCfg, Index = iIndex };
            return Coarse2FineParse(input).BestParse;
        }

        public static ParserResult Coarse2FineParse(ParserInput input)
        {
            ParserResult pr = new ParserResult();
            pr.Input = input;

            pr.PackedForest = ParseToGraph(input);
            if (pr.PackedForest.IsEmpty)
                pr.BestParse = null;
            else
            {
                // The best tree is read with the last and finest grammar.
                pr.BestParse = pr.PackedForest.Parse(input.Config.FineArray.Last());

                if (pr.BestParse != null)
                {
                    // After unbinarizing, the leaves are paired with the input ids in order, and
                    // any leaf whose word differs from the coarse vocabulary entry is overwritten,
                    // so the output carries the input words.
                    TransformInternalToTreebank(ref pr.BestParse, input.Config.Coarse);
                    //Restore backpointers
                    foreach(Pair<ParseTree.Terminal, Int32> term in PairEnum.E(pr.BestParse.Terminals, input.Terminals))
                        if(term.First.Lex != input.Config.Coarse.Vocab[term.Second])
                            term.First.Lex = input.Config.Coarse.Vocab[term.Second];
                }
            }

            return pr;
        }

        private static HyperGraph ParseToGraph(ParserInput input)
        {
            SplitGrammarConfig spgCfg = input.Config;
            
            IVocab voc = spgCfg.Coarse.Vocab;

            //Coarse CKY parse first to prune some
            CKY cky = new CKY(spgCfg.Coarse);
            Double dCoarseThresh = spgCfg.CoarseThreshold;

            CKY.Chart coarseChart;
            Double dVitMax;
            try
            {
                // Any failure in CKY, pruning or unary expansion produces an empty graph instead
                // of an exception.
                coarseChart = cky.ParseToChart(input.Terminals, input.CannotStart, input.CannotEnd, input.TagConstraints);
                coarseChart.ViterbiPrune(dCoarseThresh, 0.000000000001);
                coarseChart.ExpandUnaryChains(spgCfg.Coarse.UnaryMap);
                // The graph below is built with dVitMax + dCoarseThresh; for example, a best score
                // of -50 with a config value of 10 gives -60.
                dVitMax = coarseChart.Nodes[coarseChart.Top].Score;
            }
            catch (Exception)
            {
                return HyperGraph.NoParse();
            }

            //Convert CKY chart to a hypergraph that compactly represents all the remaning possible parses
            //This is also the structure we want to use for the split grammars...
            //Make sure to add back the threshold value to the max value so you don't get pruned erroneously
            HyperGraph packedTrees = new HyperGraph(coarseChart, dVitMax + dCoarseThresh, spgCfg.Coarse);

            //Add all the subsequent fine grammars
            SparseSplitGrammar[] rgLatentGrammars = spgCfg.FineArray;
            Double[] rgdThresholds = spgCfg.FineThresholds;

            if (sio == null)
                sio = new SparseInsideOutside(voc, SparseInsideOutside.Ring.Sum);

            // Each fine grammar relabels every edge with its own production ids, rescores the
            // whole graph and then prunes it. The last grammar prunes with -1000000, so the
            // threshold configured for it is never read.
            for (Int32 iSplit = 0; iSplit < rgLatentGrammars.Length; iSplit++)
            {
                SparseSplitGrammar currSplitGrammar = rgLatentGrammars[iSplit];

                //adjust the classes to be those of the current grammar
                foreach (HyperGraph.Edge e in packedTrees.Edges)
                    e.ProdId = currSplitGrammar.CoarseLookup(e, voc);

                if (iSplit < rgLatentGrammars.Length - 1)
                {
                    sio.ExpectedCounts(currSplitGrammar, packedTrees);
                    packedTrees.Prune(rgdThresholds[iSplit]);
                }
                else
                {
                    sio.ExpectedCounts(currSplitGrammar, packedTrees);
                    packedTrees.Prune(-1000000.0);
                }
            }

            return packedTrees;
        }

        private static void TransformInternalToTreebank(ref ParseTree tree, IBinaryGrammar sg)
        {
            // Binarization is undone before pre-terminals are collapsed, and any failure is
            // rethrown wrapped with context.
            try
            {
                //Uncompress Left binarized trees first
                tree.UnLeftBinarize();

                //Collapse pre-terminals (undo what the splits might have done)
                tree.CollapsePreTerminals();

            }
            catch (Exception ex)
            {
                throw new Exception("Error transforming internal to treebank", ex);
            }
        }

        public static void SplitMergeEM_Train(IEnumerable<String> trees, Int32 iNumSplits,Int32 iNumThreads, Func<SplitProdCounts, Vocab,Int32, String> writeGrammar, Action<List<String>> writeConfig)
        {
            // One vocabulary is shared by the grammar, the inside-outside engine and every tree,
            // so ids agree across all forests.
            Vocab voc = new Vocab();
            SplitGrammar g = new SplitGrammar(voc);
            InsideOutside io = new InsideOutside(voc);

            //Convert all the trees first into hypergraph. Do that now because they will all need to be in memory
            //for the parsing anyway, we can save a lot of time by not repeatedly parsing.
            List<HyperGraph> packedForests = new List<HyperGraph>();
            List<String> configFiles = new List<String>();
            Boolean bMerge = true;
            using (new Timer("Building hypergraphs"))
            {
                foreach (String s in trees)
                {
                    // Each tree is cleaned, binarized and has its unary cycles collapsed before
                    // its rules are registered in voc and g; it is then stored as a hypergraph
                    // that every EM pass reuses.
                    ParseTree tree = new ParseTree(s);
                    tree.StripEmptySubtrees();
                    tree.LeftBinarize();
                    tree.CollapseUnaryCycles();
                    tree.RebuildDecisionData(voc, g);

                    HyperGraph bp = new HyperGraph(tree);
                    packedForests.Add(bp);
                }
            }

            Int32 cMaxSplitInc = iNumSplits;

            SplitProdCounts spcTotal = null;
            for (Int32 iOuterEM = 0; iOuterEM < cMaxSplitInc; iOuterEM++)
            {
                // mass starts at negative infinity, so the first relative difference is +infinity
                // and counts as an improvement.
                Double mass = double.NegativeInfinity;
                Double dRelDiff = 0.00000001;
                SplitGrammar gLastGrammar = null;
                Double dEta = 1.0;
                // Runs two EM iterations in the first round and 60 in later rounds.
                Int32 INNER_EM_ITERS = 2;

                if (iOuterEM > 0)
                    INNER_EM_ITERS = 60;

                Boolean bMaximized = true;

                using (new Timer("EM Round"))
                {
                    for (Int32 iInnerEM = 0; iInnerEM < INNER_EM_ITERS; iInnerEM++)
                    {
                        spcTotal = new SplitProdCounts(0.0);
                        ThreadedExpectation.RunThreads(g, io, packedForests, spcTotal, iNumThreads);
                        // Relative gain in total log mass; for example, a previous mass of -1010
                        // and a current mass of -1000 give 0.01, which is above the 1e-8
                        // threshold.
                        dRelDiff = (spcTotal.Mass - mass) / Math.Abs(spcTotal.Mass);

                        //We have a local max, so try updating with gLastMax
                        if (dRelDiff < 0.00000001)
                        {
                            //While we don't get a better local max, we waited to reset, so now we're converged. 
                            if (gLastGrammar != null && !bMaximized)
                            {
                                // A stall right after an accelerated step resets eta to 1 and
                                // recomputes the expectations under gLastGrammar, so the next
                                // plain M-step uses counts from that grammar.
                                Logger.WriteLine("Reset on iteration {0}, dTotal = {1}, dLast = {2}, dEta = {3}", iInnerEM, spcTotal.Mass, mass, dEta);
                                dEta = 1.0;

                                //We want to recalculate to make sure that we don't stop early
                                spcTotal = new SplitProdCounts(0.0);
                                ThreadedExpectation.RunThreads(gLastGrammar, io, packedForests, spcTotal, iNumThreads);
                                dRelDiff = (spcTotal.Mass - mass) / Math.Abs(spcTotal.Mass);
                            }
                        }
                        else
                        {
                            // While the mass keeps rising, eta grows by 10% per iteration except
                            // in the last five iterations; in the two-iteration first round this
                            // condition is never true, so eta stays 1.
                            if (iInnerEM < INNER_EM_ITERS - 5)
                                dEta = dEta * 1.10;     //increment by 10%
                            else
                                dEta = 1.0;
                        }

                        if (iInnerEM % 1 == 0 || iInnerEM == INNER_EM_ITERS - 1)
                            Logger.WriteLine("Iteration " + iInnerEM + " -- Total mass: " + spcTotal.Mass);

                        // An eta of 1 means a plain M-step on g; any other eta maximizes a copy
                        // instead and moves g toward it through Update, with eta as the step.
                        if (Math.Abs(dEta - 1.0) <= 0.00000001)
                        {
                            g.Maximize(spcTotal, voc);
                            bMaximized = true;
                        }
                        else
                        {
                            if (gLastGrammar == null)
                                gLastGrammar = new SplitGrammar(g);

                            gLastGrammar.Maximize(spcTotal, voc);
                            g.Update(gLastGrammar, dEta, voc);
                            bMaximized = false;
                        }

                        // The mass is stored only after the update, so the next iteration compares
                        // against it.
                        mass = spcTotal.Mass;

                        //Only smooth after you've split once
                        if (iOuterEM > 0)
                        {
                            if (bMerge)
                            {
                                g.HierachicalSmooth();
                                if (gLastGrammar != null)
                                    gLastGrammar.HierachicalSmooth();
                            }
                        }
                    }
                }


                // Counts sub-productions only for the log line below.
                Int32 cSplitProds = 0;
                foreach (SplitProd sp in spcTotal.Counts())
                {
                    foreach (SubProd sub in sp.SubProds)
                    {
                        cSplitProds++;
                    }
                }

                Logger.WriteLine("Counted {0} split productions", cSplitProds);

                using (new Timer("Merging"))
                {
                    // Merging starts in the second round and is followed by five re-estimation
                    // passes that maximize on all but the last, so spcTotal ends as expected
                    // counts under g as it stands.
                    if (iOuterEM > 0 )
                    {
                        spcTotal = null;

                        g.Merge(packedForests, io, iNumThreads,voc);
                        Int32 POST_MERGE_ITERS = 5;

                        using (new Timer("Post merge EM"))
                        {
                            for (Int32 post = 0; post < POST_MERGE_ITERS; post++)
                            {
                                spcTotal = new SplitProdCounts(0.0);
                                ThreadedExpectation.RunThreads(g, io, packedForests, spcTotal, iNumThreads);
                                Logger.WriteLine("Iteration " + post + " -- Total mass: " + spcTotal.Mass);

                                if (post < POST_MERGE_ITERS - 1)
                                {
                                    g.Maximize(spcTotal, voc);
                                    if (bMerge)
                                        g.HierachicalSmooth();
                                }
                            }
                        }
                    }
                }


                if (iOuterEM == 0)
                {
                    //This is the 1 split grammar
                    //We have to split and merge, otherwise our deltas will be useless.
                    //But we haven't done any updates, so we lose information. Just copy total
                    //counts into grammar, and don't split at the end of the round
                    foreach (SplitProd sp in g.SplitProds)
                    {
                        // Copies each production's single weight cell into its base rule weight.
                        sp.Prod.Weight = sp.Weights[0, 0, 0];
                    }
                }

                //Write the grammar to a file
                Logger.WriteLine("\n=== Grammar ===");
                // The writer receives this round's counts and returns a file name; the names are
                // collected in round order for writeConfig.
                configFiles.Add(writeGrammar(spcTotal, voc, iOuterEM));
                // Logs the top words of each split for two symbols as a diagnostic; round r passes
                // 2^r.
                TopKSplits(g, voc, "G_DT", (Int32)Math.Pow(2, iOuterEM), 5);
                Logger.WriteLine();
                TopKSplits(g, voc, "G_NN", (Int32)Math.Pow(2, iOuterEM), 10);
                Logger.WriteLine();
                Logger.WriteLine("=== Grammar ===\n");

                // No split happens after the last round, so the last grammar written matches the
                // final g.
                if(iOuterEM < cMaxSplitInc - 1)
                    using(new Timer("Splitting"))
                        //Now Split the non-terminals for the next round
                        g.Split();
            }

            writeConfig(configFiles);
        }

        private static void TopKSplits(SplitGrammar g, IVocab voc, String sSym, Int32 iSplits, Int32 k)
        {
            //Put top words for all NN_i into separate lists
            List<Pair<Int32, Double>>[] rgPerSplit = null;

            // The first production with parent sSym sets how many per-split lists are made; if no
            // production has that parent, nothing is printed.
            foreach (SplitProd sp in g.SplitProds)
            {
                if (voc[sp.Prod.ParentLabel] == sSym)
                {
                    rgPerSplit = new List<Pair<Int32, Double>>[sp.ParentD];

                    for (Int32 i = 0; i < rgPerSplit.Length; i++)
                        rgPerSplit[i] = new List<Pair<Int32, Double>>();

                    break;
                }
            }


            if (rgPerSplit != null)
            {
                foreach (SplitProd sp in g.SplitProds)
                {
                    if (voc[sp.Prod.ParentLabel] == sSym)
                    {
                        for (Int32 i = 0; i < sp.ParentD; i++)
                        {
                            // Collects each production's left child with its weight for split i.
                            rgPerSplit[i].Add(new Pair<Int32, Double>(sp.Prod.LeftChildLabel, sp.Weights[i, 0, 0]));
                        }
                    }
                }

                //Sort
                for (Int32 i = 0; i < rgPerSplit.Length; i++)
                {
                    // Each list is sorted by weight through SecondPairComparer and then reversed,
                    // and the top k entries are printed with their weights exponentiated, so the
                    // weights are read as log values.
                    rgPerSplit[i].Sort(new SecondPairComparer<Int32, Double>());
                    rgPerSplit[i].Reverse();

                    Logger.WriteLine("{0}_{1}", sSym, i);
                    for (Int32 j = 0; j < Math.Min(k, rgPerSplit[i].Count); j++)
                    {
                        Logger.Write("{0} {1}; ", voc[rgPerSplit[i][j].First], Math.Exp(rgPerSplit[i][j].Second).ToString("#0.000"));
                    }
                    Logger.WriteLine();
                }
            }
        }

        public static void GrammarFromCountFile(String inFile, String gramOut)
        {
            // Writes the grammar lines built from inFile's lines to gramOut.
            using (StreamWriter sw = new StreamWriter(gramOut))
                GrammarFromCountFile(FileEnum.GetLines(inFile), (String output) => sw.WriteLine(output));
        }

        public static void GrammarFromCountFile(IEnumerable<String> inputLines, Action<String> writer)
        {
            List<AtomRule> rules = new List<AtomRule>();
            Dictionary<String, Double> ntFreq = new Dictionary<String, Double>();
            Dictionary<String, Double> preTermFreq = new Dictionary<String, Double>();
            Dictionary<String, AtomRule> words = new Dictionary<String, AtomRule>();

            foreach (String line in inputLines)
            {
                // Each line needs at least four tab-separated fields: parent, left, right and
                // count; a right field of a single space marks a rule with one child.
                String[] s = line.Split('\t');
                if (s[2] == " ") s[2] = null;
                rules.Add(new AtomRule(s[0], s[1], s[2], Double.Parse(s[3])));
            }

            Double dfreq;
            foreach (AtomRule ar in rules)
            {
                // Totals the counts for each parent symbol.
                if (ntFreq.TryGetValue(ar.Parent, out dfreq))
                    ntFreq[ar.Parent] = dfreq + ar.Weight;
                else
                    ntFreq.Add(ar.Parent, ar.Weight);
            }
            Double pfreq;
            foreach (AtomRule ar in rules)
            {
                // One-child rules whose child does not start with 'G_' are treated as word
                // emissions, and their counts are summed per word.
                if (ar.Right == null && !ar.Left.StartsWith("G_"))
                {
                    if (preTermFreq.TryGetValue(ar.Left, out pfreq))
                        preTermFreq[ar.Left] = pfreq + ar.Weight;
                    else
                        preTermFreq.Add(ar.Left, ar.Weight);
                }
            }
            Double tfreq, newfreq;
            AtomRule tr, wordclass, prevClass;
            String wclass, wrd;
            foreach (AtomRule r in rules)
            {
                wrd = r.Left;

                // Words whose total falls below SMOOTHLEQ() plus a small margin also feed a
                // word-class rule, and class rules with the same Sig merge; for example, two rare
                // words of one class under one parent give one rule carrying both counts. The
                // word's own rules are kept.
                if (r.Right == null && !wrd.StartsWith("G_") && preTermFreq[wrd] < MLEGrammar.SMOOTHLEQ() + 0.0001)
                {
                    wclass = MLEGrammar.WordClass(wrd);

                    if (preTermFreq.TryGetValue(wclass, out tfreq))
                        preTermFreq[wclass] = tfreq + r.Weight;
                    else
                        preTermFreq.Add(wclass, r.Weight);

                    wordclass = new AtomRule(r.Parent, wclass, r.Right, r.Weight);

                    if (words.TryGetValue(wordclass.Sig(), out prevClass))
                        prevClass.Weight += r.Weight;
                    else
                        words.Add(wordclass.Sig(), wordclass);
                }
            }

            foreach (AtomRule ar in words.Values)
                rules.Add(ar);

            // Output order is parent totals, then word and word-class totals, then all rules
            // sorted, with word emissions marked as *PRETERM*.
            foreach (var kvp in ntFreq)
                writer(String.Format("{0}\t{1}", kvp.Key, kvp.Value));
            foreach (var kvp in preTermFreq)
                writer(String.Format("{0}\t{1}", kvp.Key, kvp.Value));

            rules.Sort();

            foreach (AtomRule ar in rules)
            {
                StringBuilder sb = new StringBuilder(ar.Parent);
                sb.Append(" ");

                if (ar.Right == null && !ar.Left.StartsWith("G_"))
                {
                    sb.Append("*PRETERM* ");
                    sb.Append(ar.Left);
                }
                else if (ar.Right == null)
                {
                    sb.Append(ar.Left);
                }
                else
                {
                    sb.Append(ar.Left);
                    sb.Append(" ");
                    sb.Append(ar.Right);
                }
                sb.Append(" ");
                sb.Append(ar.Weight);

                writer(sb.ToString());
            }
        }

        public static void SplitMergeEM(String sInFile, Int32 iNumSplits, Int32 iNumThreads)
        {
            // Log output goes to log.txt in the working directory.
            Logger.LogFileName = "log.txt";

            SplitMergeEM_Train(FileEnum.GetLines(sInFile),
                iNumSplits, iNumThreads,
                (spcTotal, voc, iSplits) =>
                {
                    // For example, input wsj.txt in round 2 writes wsj.4.counts; entries of 1e-12
                    // or less are skipped.
                    String outFile = Path.GetFileNameWithoutExtension(sInFile) + "." + Math.Pow(2, iSplits) + ".counts";
                    using (TextWriter tw = new StreamWriter(outFile))
                    {
                        Int32 cMerge = 0;
                        Int32 cWrote = 0;
                        foreach (SplitProd sp in spcTotal.Counts())
                        {
                            foreach (AtomRule ar in sp.AtomRules(voc))
                            {
                                if (ar.Weight > 0.000000000001)
                                {
                                    cWrote++;
                                    tw.WriteLine(ar.Print());
                                }
                                cMerge++;
                            }
                        }

                        Logger.WriteLine("Counted {0} merged productions", cMerge);
                        Logger.WriteLine("Wrote {0} productions", cWrote);
                    }

                    return outFile;
                },
                (lsGrammarFiles) =>
                {
                    // The config sits beside the input file. The first counts file is converted
                    // and listed as COARSE, the rest are listed as FINE, and all get threshold 10,
                    // which SplitGrammarConfig negates on reading.
                    String config = Path.ChangeExtension(sInFile, "config");
                    Double thresh = 10.0;

                    using (TextWriter tw = new StreamWriter(config))
                    {
                        tw.WriteLine("%% GRAMMAR_TYPE \t FILE_NAME \t PRUNE_THRESHOLD");
                        tw.WriteLine("%% Setting all thresholds to 10, you can definitely go faster than this.");
                        tw.WriteLine("%% Finer grammars can have much lower values (~5 or 4)");

                        String basicGrammar = Path.ChangeExtension(lsGrammarFiles[0], "grammar");
                        GrammarFromCountFile(lsGrammarFiles[0], basicGrammar);
                        tw.WriteLine("COARSE\t{0}\t{1}", basicGrammar, thresh);

                        for (Int32 i = 1; i < lsGrammarFiles.Count; i++)
                            tw.WriteLine("FINE\t{0}\t{1}", lsGrammarFiles[i], thresh);
                    }
                }
            );
        }
    }
}
