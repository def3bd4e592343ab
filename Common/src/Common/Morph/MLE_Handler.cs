/*
 * Scores the operations of a derivation with a linear model. Its features are forward and inverse
 * phrase relative frequencies, a character n-gram language model log probability, and a
 * word-unigram score read from a character trie built from a word list. Init builds the phrase
 * tables from op-stream pair counts and trains the language model on derivation outputs, and
 * LoadWordList builds the trie with per-node counts. The SerializationBuffer constructor restores
 * what Save writes, in the same order. GetIntFeatures computes the feature values for one
 * operation, Score multiplies them by the weights, and Update changes the weights by the
 * gold-minus-response feature difference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using Common.Utils;
using Common.PerceptronUtil;
using Common.Collections;
using Common.IO;
using Common.Text;
using Common.LanguageModeling;

namespace Common.Morph {
  public class MLE_Handler : IFeatureHandler {
    /// <summary>
    /// Starts with empty phrase tables and an untrained language model, and with no word list, so
    /// Walk returns -1 and no word-unigram feature is produced until LoadWordList runs.
    /// </summary>
    public MLE_Handler (int iTgtGramSize, IVocab v) {
      m_voc = v;
      m_iTgtGramSize = iTgtGramSize;
      m_phraseProbs = new Dictionary<Pair<Phrase, Phrase>,double> ();
      m_inv_phraseProbs = new Dictionary<Pair<Phrase, Phrase>,double> ();
      m_langModel = new LanguageModel (v, iTgtGramSize);

      // Must follow the language model's creation, because InitSymbols reads the begin and end
      // markers from m_langModel.
      InitSymbols (v);

      m_featVoc = new FeatVoc ();
      m_weights = new DynamicWeightVector ();
    }

    /// <summary>
    /// Gives weight 1 to the character n-gram, word-unigram and forward translation features and 0
    /// to the rest; encoding them also gives all six features an index in m_featVoc.
    /// </summary>
    public void SetFlatParams () {
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_CharNgram)), 1);
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_WordUni)), 1);
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_TransST)), 1);
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_TransTS)), 0);
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_WordCnt)), 0);
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_fi_PhraseCnt)), 0);
    }

    /// <summary>
    /// The name goes through the symbol vocabulary first, so it must be spelled exactly as
    /// InitSymbols encodes it, for example "[TransST]", to match an existing feature.
    /// </summary>
    public void SetParam (string sFeat, double dWeight) {
      m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (m_voc.Encode (sFeat))), dWeight);
    }

    private void InitSymbols (IVocab v) {
      m_siBOS = m_langModel.BeginBoundaryMarkerID;
      m_siEOS = m_langModel.EndBoundaryMarkerID;
      m_siEOW = v.Encode ("%EOW%");
      m_siBlank = v.Encode ("_");
      m_siWordLM = v.Encode ("WordLM");
      m_siCharLM = v.Encode ("CharLM");
      m_siBothLM = v.Encode ("BothLM");

      m_fi_WordCnt = v.Encode ("[WdCnt]");
      m_fi_PhraseCnt = v.Encode ("[PhrCnt]");
      m_fi_TransST = v.Encode ("[TransST]");
      m_fi_TransTS = v.Encode ("[TransTS]");
      m_fi_WordUni = v.Encode ("[WordUni]");
      m_fi_CharNgram = v.Encode ("[CharNgram]");
      m_fi_Blank = v.Encode ("[_]");
      // One code per threshold, at the same index as in m_riTrieThreshes, named like
      // "[TrieFall_20]".
      m_fri_TrieFallCodes = new int[m_riTrieThreshes.Length];
      for (int i = 0; i < m_riTrieThreshes.Length; ++i) {
        m_fri_TrieFallCodes[i] = v.Encode (string.Format ("[TrieFall_{0}]", m_riTrieThreshes[i]));
      }
    }

    /// <summary>
    /// Discards any earlier tables and language model, so calling it again retrains from scratch
    /// rather than adding to the old data.
    /// </summary>
    public void Init (List<Derivation> ldTrain, IEnumerable<TransOp> opStream) {
      m_phraseProbs = new Dictionary<Pair<Phrase, Phrase>,double> ();
      m_inv_phraseProbs = new Dictionary<Pair<Phrase, Phrase>, double> ();
      m_langModel = new LanguageModel (m_voc, m_iTgtGramSize);

      // Get phrase probabilities out of derivations
      using (Timer tm = new Timer ("Making translation model")) {
        TranslationTable ttab = new TranslationTable (m_voc);
        Dictionary<Pair<Phrase, Phrase>, int> dPhrasePairCounts = ttab.LoadFromOpStream (opStream);

        Counter<Phrase> cSourceCounts = new Counter<Phrase> ();
        Counter<Phrase> cTargetCounts = new Counter<Phrase> ();
        // Totals the counts per Second phrase and per First phrase across every pair, to serve as
        // the two denominators.
        foreach (var pSpan in dPhrasePairCounts) {
          cSourceCounts.Increment (pSpan.Key.Second, pSpan.Value);
          cTargetCounts.Increment (pSpan.Key.First, pSpan.Value);
        }

        // Normalize distributions
        foreach (var pSpan in dPhrasePairCounts) {
          // Example: counts (a,x)=3, (b,x)=1, (a,y)=3 give a forward value of 3/4 = 0.75 for
          // (a,x), since x totals 4, and an inverse value of 3/6 = 0.5, since a totals 6.
          m_phraseProbs.Add (pSpan.Key, (double)pSpan.Value / cSourceCounts[pSpan.Key.Second]);
          m_inv_phraseProbs.Add (pSpan.Key, (double)pSpan.Value / cTargetCounts[pSpan.Key.First]);
        }
      }

      // Train language model
      using (Timer tm = new Timer ("Making character language model")) {
        foreach (Derivation drvTmp in ldTrain) {
          // The language model is trained on each derivation's output text, split on whitespace.
          m_langModel.AddSentence (WhitespaceTokenize.Tokens (drvTmp.Output (m_voc)));
        }
      }
    }

    /// <summary>
    /// Each line is read as a word, a single space and an integer frequency; int.Parse throws on a
    /// malformed count, and words below iMinTargetLexFreq are skipped and do not add to the total.
    /// </summary>
    public void LoadWordList (string sWordList, int iMinTargetLexFreq) {
      m_wordList = new HashTrie ();
      m_liCountAtIndex = new List<int> ();
      m_iMaxCnt = 0;

      int iCount = 0;
      m_dTotalWdCnt = 0;
      using (Timer tm = new Timer ("Loading trie")) {
        foreach (string sLine in FileEnum.GetLines (sWordList)) {
          string[] saSplit = sLine.Split (' ');
          string sWord = saSplit[0];
          int iTargetTypeFreq = int.Parse (saSplit[1]);

          // Filtering out rare words
          if (iTargetTypeFreq >= iMinTargetLexFreq) {
            m_dTotalWdCnt += iTargetTypeFreq;
            int[] rgiOut = new int[sWord.Length + 1];
            int iInd = 0;
            foreach (char ch in sWord.ToCharArray ()) {
              rgiOut[iInd++] = m_voc.Encode (ch.ToString ());
            }
            // The end-of-word symbol makes a whole word a separate path from a longer word sharing
            // its prefix, so the node reached by "ca" differs from the one reached by "ca" plus
            // end-of-word.
            rgiOut[iInd++] = m_siEOW;
            int i = m_wordList.Root;
            m_iMaxCnt = Math.Max (m_iMaxCnt, iTargetTypeFreq);
            foreach (int iCode in rgiOut) {
              i = m_wordList.Add (i, iCode);
              while (m_liCountAtIndex.Count <= i) {
                m_liCountAtIndex.Add (0);
              }
              // Each node keeps the largest frequency of any word through it, not the sum.
              // Example: "cat 5" and "car 9" leave 9 on the nodes for c and ca, 5 on t and 9 on r.
              m_liCountAtIndex[i] = Math.Max (m_liCountAtIndex[i], iTargetTypeFreq);
            }
            // iCount counts only words kept after filtering, so progress is logged every 100000
            // kept words.
            if (iCount % 100000 == 0) {
              Logger.Write ("{0}\r", iCount);
              Logger.Flush ();
            }
            ++iCount;
          }
        }
        Logger.WriteLine ("Loaded {0} words for total count {1}. Max = {2}, max prob = {3}, min prob = {4}, unk prob = {5}", iCount, m_dTotalWdCnt, m_iMaxCnt, Math.Log (1.0 * m_iMaxCnt / (double)m_dTotalWdCnt), Math.Log (1.0 / (double)m_dTotalWdCnt), Math.Log (m_dUnk / (double)m_dTotalWdCnt));
      }
    }

    const double m_alpha = 0.0001;

    /// <summary>
    /// Layout is the entry count, then for each entry the First array, the Second array and the
    /// value; LoadDictionary reads the same order.
    /// </summary>
    private void SaveDictionary (Dictionary<Pair<Phrase, Phrase>, double> dTrans, SerializationBuffer sb) {
      sb.WriteInt (dTrans.Count);

      foreach (var pTmp in dTrans) {
        sb.WriteIntArray (pTmp.Key.First.ToArray ());
        sb.WriteIntArray (pTmp.Key.Second.ToArray ());
        sb.WriteDouble (pTmp.Value);
      }
    }

    /// <summary>
    /// Each Phrase is rebuilt over the whole array that was read.
    /// </summary>
    private Dictionary<Pair<Phrase, Phrase>, double> LoadDictionary (SerializationBuffer sb) {
      Dictionary<Pair<Phrase, Phrase>, double> dOut = new Dictionary<Pair<Phrase, Phrase>, double> ();

      int iCount = sb.ReadInt ();
      for (int i = 0; i < iCount; ++i) {
        int[] rgiFirst = sb.ReadIntArray ();
        Phrase phrFirst = new Phrase (0, rgiFirst.Length - 1, rgiFirst);
        int[] rgiSec = sb.ReadIntArray ();
        Phrase phrSec = new Phrase (0, rgiSec.Length - 1, rgiSec);
        double dVal = sb.ReadDouble ();
        dOut.Add (new Pair<Phrase, Phrase> (phrFirst, phrSec), dVal);
      }

      return dOut;
    }

    /// <summary>
    /// Requires a loaded word list, because the trie and count list are written unconditionally.
    /// The MTFeats and IndFeats flags are not written, so a handler loaded back has both off.
    /// </summary>
    public void Save (SerializationBuffer sb) {
      SaveDictionary (m_phraseProbs, sb);
      SaveDictionary (m_inv_phraseProbs, sb);

      m_langModel.SaveBinary (sb);
      m_wordList.SaveBinary (sb);

      sb.WriteIntArray (m_liCountAtIndex.ToArray ());
      sb.WriteInt (m_iMaxCnt);
      sb.WriteDouble (m_dTotalWdCnt);

      // Features are stored by printed name with their weight, in index order, so loading
      // re-encodes them in the same order.
      sb.WriteInt (m_featVoc.VocabSize);
      for (int i = 0; i < m_featVoc.VocabSize; ++i) {
        sb.WriteString (m_featVoc[i].PrettyPrint (m_voc));
        sb.WriteDouble (FWeight (i));
      }
      sb.Close ();
    }

    public void Save (string sFile) { Save (new SerializationBuffer (sFile, System.IO.FileAccess.Write)); }

    /// <summary>
    /// Reads in exactly the order Save writes; the n-gram order is recovered from the loaded
    /// language model instead of being stored separately.
    /// </summary>
    public MLE_Handler (SerializationBuffer sb, IVocab v) {
      m_voc = v;
      m_phraseProbs = LoadDictionary (sb);
      m_inv_phraseProbs = LoadDictionary (sb);

      m_langModel = new LanguageModel (sb, v);
      m_iTgtGramSize = m_langModel.NGramOrder;

      m_wordList = new HashTrie ();
      m_wordList.LoadBinary (sb);
      m_liCountAtIndex = new List<int> (sb.ReadIntArray ());
      m_iMaxCnt = sb.ReadInt ();
      m_dTotalWdCnt = sb.ReadDouble ();

      // Runs after the language model is loaded, since the boundary marker IDs come from it.
      InitSymbols (v);

      m_featVoc = new FeatVoc ();
      m_weights = new DynamicWeightVector ();
      int iWeightVecSize = sb.ReadInt ();
      for (int i = 0; i < iWeightVecSize; ++i) {
        string s = sb.ReadString ();
        double dWeight = sb.ReadDouble ();
        m_weights.AddWeightedFeat (m_featVoc.Encode (new Feature (s, v)), dWeight);
      }

      Logger.WriteLine ("Feature Weights:");
      Logger.WriteLine (PrintParams ());
      Logger.WriteLine ();
    }

    /// <summary>
    /// Log value used in GetIntFeatures for a phrase pair absent from a table.
    /// </summary>
    private const double m_dSmall = -18.420680743952367;
    private double m_tolerance = 0.000001;

    public double PhraseProbST (Pair<Phrase, Phrase> pp) {
      double dVal;
      if (m_phraseProbs.TryGetValue (pp, out dVal)) {
        return Math.Log (dVal);
      } else {
        // A missing pair gives the log of double.Epsilon, about -744, far below the m_dSmall value
        // GetIntFeatures uses.
        return Math.Log (double.Epsilon);
      }
    }

    /// <summary>
    /// Counts edges from the node up to the root; the root itself gives 0.
    /// </summary>
    private int GetDepth (HashTrie ht, int node) {
      int c = 0;
      while (node != ht.Root) {
        ++c;
        node = ht.Parent (node);
      }
      return c;
    }

    /// <summary>
    /// Fills the buffer from its end toward the start, taking the first character of each node's
    /// label while climbing to the root, so the buffer must be at least as long as the node's
    /// depth.
    /// </summary>
    private string GetWord (HashTrie ht, int node, IVocab v, char[] word) {
      int iLen = word.Length;
      int cur = iLen;
      while (node != ht.Root) {
        string sLabel = v[ht.Label (node)];
        word[--cur] = sLabel[0];
        node = ht.Parent (node);
      }

      return new string (word, cur, iLen - cur);
    }

    /// <summary>
    /// First pass finds the longest word so one buffer fits every word; second pass rebuilds each
    /// word from the parent of its end-of-word node and pairs it with that node's count.
    /// </summary>
    public List<Pair<string, int>> WordUnigramCounts () {
      List<Pair<string, int>> lOut = new List<Pair<string, int>> (m_liCountAtIndex.Count);

      int iMaxWordLen = 0;
      // Visits every index below Max as a trie node and uses end-of-word labels to find word ends.
      for (int i = 0; i < m_wordList.Max; ++i) {
        if (m_wordList.Label (i) == m_siEOW) {
          int iDepth = GetDepth (m_wordList, m_wordList.Parent (i));
          iMaxWordLen = Math.Max (iMaxWordLen, iDepth);
        }
      }

      char[] rgchWord = new char[iMaxWordLen];
      for (int i = 0; i < m_wordList.Max; ++i) {
        if (m_wordList.Label (i) == m_siEOW) {
          string sWord = GetWord (m_wordList, m_wordList.Parent (i), m_voc, rgchWord);
          lOut.Add (new Pair<string, int> (sWord, m_liCountAtIndex[i]));
        }
      }

      return lOut;
    }

    public int TgtGramSize {
      get { return Math.Max (m_iTgtGramSize - 1, 0); } // Don't include <s> and </s>
    }
    public int BeginOfSentence { get { return m_siBOS; } }
    public int EndOfSentence { get { return m_siEOS; } }
    public IVocab SymbolVoc { get { return m_voc; } }
    public void PrepForSentence (IList<int> liSource) { }
    public void Clear () { }

    /// <summary>
    /// Sums the per-operation scores from Score(TransOp).
    /// </summary>
    public double Score (Derivation d) {
      double dOut = 0;
      foreach (TransOp tOp in d.Ops()) {
        dOut += ((IFeatureHandler)this).Score (tOp);
      }
      return dOut;
    }

    /// <summary>
    /// Dot product of the operation's feature values with the current weights.
    /// </summary>
    public double Score (TransOp tOp) {
      double dOut = 0;
      foreach (var pr in GetFeatures (tOp)) {
        dOut += pr.Second * FWeight (pr.First);
      }
      return dOut;
    }

    /// <summary>
    /// Follows the same trie walk as the word-unigram feature. Blank and end-of-sentence are walked
    /// as end-of-word. Once a step gives -2 the remaining symbols are not walked, and a blank
    /// resets the state to -1 so the next word starts over.
    /// </summary>
    public int Walk (int iIndex, Phrase phr) {
      if (m_wordList == null) return -1;
      int iRet = iIndex;

      foreach (int iSymb in phr) {
        int iReal = iSymb;
        if (iSymb == m_siBlank || iSymb == m_siEOS) {
          iReal = m_siEOW;
        }

        if (iRet != -2) {
          iRet = m_wordList.Walk (iRet, iReal);
        }

        if (iSymb == m_siBlank) {
          iRet = -1; // Only in unigram case. Otherwise it'll break.
        }
      }

      return iRet;
    }

    /// <summary>
    /// Builds one operation's feature values; which groups appear depends on MTFeats, on whether
    /// the op is end-of-sentence or skips its source, and on the source sentence tag.
    /// </summary>
    public IntFeatureList GetIntFeatures (TransOp tOp) {
      IntFeatureList ifOut = new IntFeatureList ();
      if (m_bMTFeats) {
        ifOut.Add (new Feature (m_fi_PhraseCnt));
        ifOut.Add (new Feature (m_fi_WordCnt), tOp.TargetPhrase.Count);
      }
      // Translation features use the pair (source phrase, target phrase) as the key; a missing
      // pair gets m_dSmall instead of a log probability.
      if (!tOp.IsEOS() && !(tOp.SkipSource)) {
        Pair<Phrase, Phrase> pKey = new Pair<Phrase, Phrase> (tOp.SourcePhrase, tOp.TargetPhrase);
        double dPhrProb;
        if (m_phraseProbs.TryGetValue (pKey, out dPhrProb)) {
          dPhrProb = Math.Log (dPhrProb);
        } else { dPhrProb = m_dSmall; }
        ifOut.Add (new Feature (m_fi_TransST), dPhrProb);

        if (m_bMTFeats) {
          if (m_inv_phraseProbs.TryGetValue (pKey, out dPhrProb)) {
            dPhrProb = Math.Log (dPhrProb);
          } else { dPhrProb = m_dSmall; }
          ifOut.Add (new Feature (m_fi_TransTS), dPhrProb);
        }
      }

      // Both language-model features need a non-empty target phrase and a context; the tag decides
      // whether the word feature, the character feature or both are added.
      if (tOp.TargetPhrase.Count > 0 && tOp.Context != null) {
        // Word unigram
        if (tOp.SourceSent.Tag == m_siWordLM || tOp.SourceSent.Tag == m_siBothLM) {
          if (m_wordList != null) {
            double dScore = 0;

            // The walk starts from the trie state stored with the context; -1 there means the
            // start of a word, and -2 means the current word has already left the trie.
            int iNode = tOp.Context.HashIndex_2;
            if (m_bDebug) Logger.WriteLine ("Word uni for {0}", tOp.PrettyPrint (m_voc));

            foreach (int iSymb in tOp.TargetPhrase) {
              int iReal = iSymb;
              if (iSymb == m_siBlank || iSymb == m_siEOS) {
                iReal = m_siEOW;
              }

              double dLogFreq = m_dUnk;
              if (iNode != -2) {
                // The denominator is the count of the node before the step, or the total word
                // count at the start of a word.
                double dCountTry = m_dTotalWdCnt; // Assume it's unk by default.
                if (iNode >= 0) {
                  dCountTry = m_liCountAtIndex[iNode];
                }

                // A node index or -2 is expected here; any other result throws.
                iNode = m_wordList.Walk (iNode, iReal);
                if (iNode >= 0) {
                  dLogFreq = m_liCountAtIndex[iNode];
                } else if (iNode == -1) {
                  throw new Exception ("Shouldn't happen");
                } else if (iNode == -2) {
                  dLogFreq = m_dUnk;
                } else {
                  throw new Exception ("Shouldn't happen");
                }
                if (m_bDebug) Logger.WriteLine ("log {0} - log {1} = {2}", dLogFreq, dCountTry, Math.Log (dLogFreq) - Math.Log (dCountTry));

                // Adds log(child count) minus log(parent count). Example: prefix "ca" with count 9
                // and next node "t" with count 5 add log 5 - log 9, about -0.59. Leaving the trie
                // adds log(m_dUnk) minus log(parent count), and later symbols of that word add
                // nothing.
                dScore += Math.Log (dLogFreq) - Math.Log (dCountTry);

                if (m_bIndFeats) {
                  // Indicate how often a certain order fell to lower orders.
                  if (iNode == -2) {
                    ifOut.Add (new Feature (m_fri_TrieFallCodes[0]));
                  }
                  // Fires when a step goes from a count at or above a threshold to one below it.
                  // Example: 250 down to 15 fires [TrieFall_20] and [TrieFall_200] but not
                  // [TrieFall_2000].
                  for (int iN = 1; iN < m_riTrieThreshes.Length; ++iN) {
                    if (dCountTry >= m_riTrieThreshes[iN] && dLogFreq < m_riTrieThreshes[iN])
                      ifOut.Add (new Feature (m_fri_TrieFallCodes[iN]));
                  }
                }
              }

              // A blank ends the word, so the next symbol is scored from the start-of-word state.
              if (iSymb == m_siBlank) {
                iNode = -1;
                if (m_bIndFeats)
                  ifOut.Add (new Feature (m_fi_Blank));
              }
            }

            ifOut.Add (new Feature (m_fi_WordUni), dScore);
          }
        }

        // Regular char model
        if (tOp.SourceSent.Tag == m_siCharLM || tOp.SourceSent.Tag == m_siBothLM) {
          double dLogProb = 0;

          if (m_bDebug) Logger.WriteLine ("Char tri for {0}", tOp.PrettyPrint (m_voc));
          int iContextLen = tOp.Context.Count;
          int iTgtLen = tOp.TargetPhrase.Count;
          int[] rgiHist = new int[m_iTgtGramSize];
          int iHistLen = m_iTgtGramSize;
          int[] rgiContext = tOp.Context.ToArray ();
          // The first n-1 history slots take the last n-1 context symbols, so the context must
          // hold at least n-1 symbols or the index is negative.
          for (int i = 0; i < iHistLen - 1; ++i) {
            rgiHist[i] = rgiContext[iContextLen - (iHistLen - 1) + i];
          }
          double dContextLogProb = 0;
          int[] rgiTgt = tOp.TargetPhrase.ToArray ();
          int iTempHigh = rgiTgt.Length;
          // Each target symbol fills the last slot and is scored with the language model. Example
          // with n=3, context ending a b and target c: the first lookup is for (a, b, c). The
          // float cast rounds each log probability before it is summed.
          for (int i = 0; i < iTempHigh; ++i) {
            rgiHist[iHistLen - 1] = rgiTgt[i];
            float flProb = (float)m_langModel.NGramLogprob (rgiHist);
            if (m_bDebug) Logger.WriteLine ("LM prob for {0} is {1}", Common.Text.VocabUtils.Untokenize (rgiHist, m_voc), flProb);
            dContextLogProb += flProb;

            rgiHist.ShiftLeft ();
          }
          dLogProb = dContextLogProb;
          ifOut.Add (new Feature (m_fi_CharNgram), dLogProb);
        }
      }

      return ifOut;
    }

    public double FWeight (int f) {
      return m_weights.FWeight (f);
    }

    public IEnumerable<Pair<int, double>> GetFeatures (TransOp tOp) {
      IntFeatureList iflFeats = GetIntFeatures (tOp);
      foreach (var p in iflFeats.FeatVals ()) {
        yield return new Pair<int, double> (m_featVoc[p.First], p.Second);
      }
    }

    public IntFeatureVector GetIntFeatures (Derivation d) {
      IntFeatureVector ifv = new IntFeatureVector ();
      foreach (TransOp tOp in d.Ops ()) {
        foreach (var p in GetIntFeatures (tOp).FeatVals ()) {
          ifv.Add (p.First, p.Second);
        }
      }
      return ifv;
    }

    /// <summary>
    /// The difference is gold minus response, so features seen more in the gold derivation have a
    /// positive value.
    /// </summary>
    public void Update (IntFeatureVector fResp, IntFeatureVector fGold) {
      IntFeatureVector ifvTmp = new IntFeatureVector (fGold);
      ifvTmp.Subtract (fResp);

      FeatureVector fv = new FeatureVector ();
      // The vocabulary is unlocked while features are mapped to indices and locked again only if
      // it was locked before, so its lock state is unchanged after the call.
      bool fLocked = m_featVoc.IsLocked;
      m_featVoc.Unlock ();
      foreach (var p in ifvTmp.FeatVals ()) {
        // Entries within 1e-6 of zero are dropped so rounding leftovers from the subtraction do
        // not reach the weights.
        if (Math.Abs (p.Second) > m_tolerance) {
          fv.Add (m_featVoc[p.First], p.Second);
        }
      }
      if (fLocked) {
        m_featVoc.Lock ();
      }

      m_weights.Update (fv, true);
    }

    /// <summary>
    /// The copy takes the averaged weights; everything else comes from the copy constructor.
    /// </summary>
    public MLE_Handler GetAverageFH () {
      return new MLE_Handler (this) { m_weights = m_weights.GetAverageWV () };
    }

    /// <summary>
    /// The phrase dictionaries and the count list are shared with the source, not copied, so a
    /// change through one handler is seen by the other; the debug flag is not carried over.
    /// </summary>
    public MLE_Handler (MLE_Handler other) {
      m_voc = other.m_voc;
      m_iTgtGramSize = other.m_iTgtGramSize;
      m_phraseProbs = other.m_phraseProbs;
      m_inv_phraseProbs = other.m_inv_phraseProbs;
      m_langModel = other.m_langModel;
      m_wordList = other.m_wordList;
      m_liCountAtIndex = other.m_liCountAtIndex;
      m_iMaxCnt = other.m_iMaxCnt;
      m_dTotalWdCnt = other.m_dTotalWdCnt;

      m_featVoc = other.m_featVoc;
      m_weights = other.m_weights;
      m_bIndFeats = other.m_bIndFeats;
      m_bMTFeats = other.m_bMTFeats;

      // m_langModel is already assigned above, which InitSymbols needs for the boundary markers.
      InitSymbols (m_voc);
    }

    /// <summary>
    /// One "name&lt;TAB&gt;weight" line per feature in index order, with no trailing newline.
    /// </summary>
    public string PrintParams () {
      StringBuilder sb = new StringBuilder ();
      bool fFirst = true;
      for (int i = 0; i < m_featVoc.VocabSize; ++i) {
        if (fFirst) {
          fFirst = false;
        } else { sb.Append (Environment.NewLine); }
        
        sb.Append (m_featVoc[i].PrettyPrint (m_voc));
        sb.Append ("\t");
        sb.Append (FWeight (i)); 
      }
      return sb.ToString ();
    }

    private double m_dUnk = 0.00000001;

    /// <summary>
    /// Only the forward table's keys are added; the probabilities are not passed on.
    /// </summary>
    public TranslationTable GenerateTTable () {
      TranslationTable ttOut = new TranslationTable (m_voc);

      foreach (Pair<Phrase, Phrase> phrPair in m_phraseProbs.Keys) {
        ttOut.Add (phrPair.First, phrPair.Second);
      }

      return ttOut;
    }

    public int WordLMCode { get { return m_siWordLM; } }
    public Common.PerceptronUtil.FeatVoc FeatVoc { get { return m_featVoc; } }
    public bool Debug { get { return m_bDebug; } set { m_bDebug = value; } }

    /// <summary>
    /// Returns the handler's own dictionary, so changes made by the caller affect scoring.
    /// </summary>
    public Dictionary<Pair<Phrase, Phrase>, double> GetPhraseDictionary(bool fForwardDirection) {
      if (!fForwardDirection) return m_inv_phraseProbs;
      return m_phraseProbs;
    }

    public Common.LanguageModeling.ILanguageModel LanguageModel {
      get { return m_langModel; }
    }

    public bool MTFeats {
      get { return m_bMTFeats; }
      set { m_bMTFeats = value; }
    }

    public bool IndFeats {
      get { return m_bIndFeats; }
      set { m_bIndFeats = value; }
    }

    private int m_iTgtGramSize;
    private bool m_bDebug;
    private bool m_bMTFeats;
    private bool m_bIndFeats;

    private Dictionary<Pair<Phrase, Phrase>, double> m_phraseProbs;
    private Dictionary<Pair<Phrase, Phrase>, double> m_inv_phraseProbs;
    private LanguageModel m_langModel;
    private HashTrie m_wordList;
    /// <summary>
    /// Indexed by trie node: the largest frequency of any kept word whose path passes through that
    /// node.
    /// </summary>
    private List<int> m_liCountAtIndex;
    private int m_iMaxCnt;
    /// <summary>
    /// Sum of the frequencies of all kept words; the denominator at the start of each word.
    /// </summary>
    private double m_dTotalWdCnt;
    private IWeightVector m_weights;
    private IVocab m_voc;
    private FeatVoc m_featVoc;
    private int m_siBOS;
    private int m_siEOS;
    private int m_siEOW;
    private int m_siBlank;
    private int m_siWordLM;
    private int m_siCharLM;
    private int m_siBothLM;

    private int m_fi_WordCnt;
    private int m_fi_PhraseCnt;
    private int m_fi_TransST;
    private int m_fi_TransTS;
    private int m_fi_WordUni;
    private int m_fi_CharNgram;
    private int m_fi_Blank;
    private int[] m_fri_TrieFallCodes;
    /// <summary>
    /// Index 0 is used only for leaving the trie; indices 1 and up are used in the count-threshold
    /// test.
    /// </summary>
    private int[] m_riTrieThreshes = {1, 2, 20, 200, 2000};
  }
}
