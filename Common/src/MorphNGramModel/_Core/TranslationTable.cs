/*
 * Maps each source phrase to the target phrases it may translate to, filled by Add, by reading a
 * tab-separated file, or from the steps of derivations. Looking up an unknown single-token phrase
 * falls back to the phrase itself, so unseen words can pass through unchanged. LoadFromOpStream
 * both fills the table and returns how often each source-target pair occurred, and
 * PruneDerivationList uses those counts to keep only derivations whose every pair is frequent
 * enough.
 */
using System;
using System.Collections.Generic;

using System.IO;
using Common.IO;
using Common.Text;
using Common.Collections;

namespace Common.Morph
{
    public class TranslationTable : ITranslationTable
    {
        /// <summary>
        /// Targets per source stay in insertion order; Add does not remove duplicates.
        /// </summary>
        Dictionary<Phrase, List<Phrase>> m_table = null;
        IVocab m_voc;

        public TranslationTable(IVocab voc)
        {
            m_voc = voc;
            m_table = new Dictionary<Phrase, List<Phrase>>();
        }

        public void Add(string sSrc, string sTgt)
        {
            Phrase pSrc = new Phrase(sSrc, m_voc);
            Phrase pTgt = new Phrase(sTgt, m_voc);

            Add(pSrc, pTgt);
        }

        public void Add(Phrase pSrc, Phrase pTgt)
        {
            List<Phrase> lPhrases = null;
            if (m_table.TryGetValue(pSrc, out lPhrases))
            {
                lPhrases.Add(pTgt);
            }
            else
            {
                m_table.Add(pSrc, new List<Phrase> { pTgt});
            }
        }
        
        public IEnumerable<Phrase> GetTranslations(Phrase pSrc)
        {
            List<Phrase> lPhrases;
            if(m_table.TryGetValue(pSrc, out lPhrases))
            {
                return lPhrases;
            }
            lPhrases = new List<Phrase>();
            // An unknown one-token phrase translates to itself; an unknown longer phrase gets an
            // empty list.
            if(pSrc.Count == 1)
            {
                lPhrases.Add(pSrc);
            }

            return lPhrases;
        }

        public int Count
        {
            get
            {
                // Counts pairs, not sources: a source with three targets adds three.
                int iRet = 0;
                foreach (KeyValuePair<Phrase, List<Phrase>> kvPair in m_table)
                {
                    iRet += kvPair.Value.Count;
                }

                return iRet;
            }
        }

        public IEnumerable<Pair<Phrase,Phrase>> GetPhrasePairs()
        {
            foreach(Phrase p in m_table.Keys)
            {
                // For a stored key GetTranslations returns its stored list, so no fallback pairs
                // appear here.
                foreach (Phrase q in GetTranslations(p))
                    yield return new Pair<Phrase, Phrase>(p, q);
            }
        }

        // returns counts of phrase pairs seen in derivations.
        public Dictionary<Pair<Phrase, Phrase>, int> LoadFromDerivations(IList<Derivation> lDerivs)
        {
            return LoadFromOpStream(Derivation.MTU_Stream(lDerivs));
        }
        public Dictionary<Pair<Phrase, Phrase>, int> LoadFromOpStream(IEnumerable<TransOp> opStream)
        {
            Dictionary<Pair<Phrase, Phrase>, int> dPPCounts = new Dictionary<Pair<Phrase, Phrase>, int>();

            foreach (TransOp op in opStream)
            {
                // End-of-sentence steps have no source phrase and are neither counted nor added.
                if (op.IsNoOp())
                {
                    continue;
                }
                Pair<Phrase, Phrase> p = new Pair<Phrase, Phrase>(op.SourcePhrase, op.TargetPhrase);
                int iCount;
                // A pair reaches the table only on its first sighting in this call; later
                // sightings only raise its count. Example: a→x, a→x, b→y gives counts a→x 2 and
                // b→y 1, each pair added once.
                if (!dPPCounts.TryGetValue(p, out iCount))
                {
                    Add(op.SourcePhrase, op.TargetPhrase);
                    dPPCounts.Add(p, 1);
                }
                else
                {
                    dPPCounts[p] = iCount + 1;
                }
            }
            return dPPCounts;
        }

        public void WriteToFile(string sOutFile)
        {
            using (TextWriter tw = new StreamWriter(sOutFile))
            {
                foreach (KeyValuePair<Phrase, List<Phrase>> kvPair in m_table)
                {
                    foreach (Phrase p in kvPair.Value)
                    {
                        // One line per pair, source and target split by a tab, the layout
                        // ReadFromFile expects.
                        tw.WriteLine("{0}\t{1}", kvPair.Key.PrettyPrint(m_voc), p.PrettyPrint(m_voc));
                    }
                }
            }
        }

        public void ReadFromFile(string sInFile)
        {
            foreach (string sLine in FileEnum.GetLines(sInFile))
            {
                string[] lsRow = sLine.Split('\t');
                // A line with no tab or more than one aborts the read; pairs from earlier lines
                // stay in the table.
                if (lsRow.Length != 2)
                {
                    throw new Exception("Error reading ttable");
                }

                Phrase pSrc = new Phrase(lsRow[0], m_voc);
                Phrase pTgt = new Phrase(lsRow[1], m_voc);

                this.Add(pSrc, pTgt);
            }
        }

        public static List<Derivation> PruneDerivationList(Dictionary<Pair<Phrase, Phrase>, int> dCounts, List<Derivation> ldTrain, int iLt)
        {
            List<Derivation> lldPrunedTrain = new List<Derivation>();
            foreach (Derivation d in ldTrain)
            {
                // Example with iLt 1: a derivation using any pair seen only once is dropped; one
                // whose pairs were each seen twice or more is kept.
                bool bCanAdd = true;
                foreach (TransOp op in d.Ops())
                {
                    if (op.IsNoOp())
                    {
                        continue;
                    }
                    Pair<Phrase, Phrase> p = new Pair<Phrase, Phrase>(op.SourcePhrase, op.TargetPhrase);
                    // The indexer throws when a pair is missing, so dCounts must hold every pair
                    // of ldTrain, such as counts from LoadFromDerivations on that same list.
                    if (dCounts[p] <= iLt)
                    {
                        bCanAdd = false;
                        break;
                    }
                }
                if(bCanAdd)
                {
                    lldPrunedTrain.Add(d);
                }
            }
            return lldPrunedTrain;
        }
    }
}
