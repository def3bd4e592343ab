using System;
using System.Collections.Generic;
using Common.Utils;
using Common.Text;
using System.IO;
using WordList = Common.Collections.XList<string>;
using Common.Collections;

//
// This LM implementation takes an LM in ARPA format, and provides a sampling routine
// that can be used to generate text from the underlying distribution.
//

namespace Common.LanguageModeling
{
	/// <summary>
	/// Trie over an ARPA model held in flat arrays. Node n has a label and a logprob. Nodes of
	/// every order except the highest also have a backoff and the start of their child range in
	/// m_rgiFirstChild. That range ends where the next node's range starts.
	/// </summary>
	public class ArpaLMSampler {

		/// <summary>
		/// Node 0 is kept for the unknown word, so unigram nodes start at 1 and match their vocab
		/// ids.
		/// </summary>
		private int m_iNextNode = 1;

		protected Random m_random;

		protected int[] m_rgiLabels;
		protected int[] m_rgiFirstChild;
		protected float[] m_rgfLogprobs;
		protected float[] m_rgfBackoffs;

		protected float LastResortLogprob = (float)Math.Log(1e-99);
		/// <summary>
		/// ARPA stores log10 values. Multiplying by ln 10 gives natural logs, so Math.Exp returns
		/// the probability: -1 becomes -2.3026, and Exp of that is 0.1.
		/// </summary>
		protected float MultLog10ToLn = (float)Math.Log(10);

		protected IVocab m_vocab = new Vocab();

		protected List<int> m_liCounts = new List<int>();

		public ArpaLMSampler(string sFilename, int iSeed) {
			m_vocab = new Vocab(false); m_vocab.Encode(Common.Text.Vocab.UnkSymbol); // id 0; the unigrams are 1, 2, ...
			m_random = new Random(iSeed);
			using (StreamReader sr = new StreamReader(sFilename)) {
				ChompHeader(sr);
				GetNGramCounts(sr);
				ReadNGrams(sr);
			}
			m_vocab.Lock();
		}

		// sample a sequence from the model
		public List<int> GenerateSentence() {
			// The context holds order-1 words and starts as all <s>. With a unigram model it is
			// empty, and only unigrams are sampled.
			int[] ngram = new int[m_liCounts.Count - 1];
			int i;
			for (i = 0; i < m_liCounts.Count - 1; i++)
				ngram[i] = m_vocab["<s>"];
			List<int> li = new List<int>();
			while (true) {
				// choose the next word
				int iNext = GenerateRandom(ngram);
				if (iNext == m_vocab["</s>"])
					break;
				li.Add(iNext);
				if (ngram.Length > 0) {
					// The newest word goes into the last slot, so the context keeps the most
					// recent order-1 words.
					ngram.ShiftLeft();
					ngram[ngram.Length - 1] = iNext;
				}
			}
			return li;
		}

		// sample a word extending the given ngram
		// this function performs linear search over the 
		// potential words
		public int GenerateRandom(int[] rgi) {
			// If the draw lands past all the mass, for example through rounding, the loop draws
			// again.
			while (true) {
				Dictionary<int, bool> di = new Dictionary<int, bool>();
				// One uniform draw is walked through the candidates. Each word's mass is
				// subtracted until the remainder fits inside one word.
				double dLogProb = m_random.NextDouble();
				double dCumulativeProb = dLogProb;
				// Contexts are tried from longest to shortest. A word already passed at a longer
				// context is skipped at shorter ones, so its mass is not counted twice.
				for (int backoff = 0; backoff < rgi.Length; backoff++) {
					int iNode = FindNode(rgi, backoff, rgi.Length - backoff);
					if (iNode != -1) {
						int i = m_rgiFirstChild[iNode];
						int j = m_rgiLabels.Length;
						if (iNode + 1 < m_rgiFirstChild.Length) {
							j = m_rgiFirstChild[iNode + 1];
						}
						for (int k = i; k < j; k++) {
							if (!di.ContainsKey(m_rgiLabels[k])) {
								di[m_rgiLabels[k]] = true;
								double dProb = Math.Exp(m_rgfLogprobs[k]);
								if (dCumulativeProb <= dProb) {
									return m_rgiLabels[k];
								}
								else {
									dCumulativeProb -= dProb;
								}
							}
						}
						// Leaving a context rescales the remainder by that context's backoff
						// weight. For example, 0.3 left with a backoff of 0.5 becomes 0.6 in the
						// shorter context's units.
						dCumulativeProb /= Math.Exp(m_rgfBackoffs[iNode]);
					}
				}
				// if we still don't get anything, try the unigrams
				for (int iUnigram = 1; iUnigram < m_liCounts[0] + 1; iUnigram++) {
					if (!di.ContainsKey(m_rgiLabels[iUnigram])) {
						di[m_rgiLabels[iUnigram]] = true;
						double dProb = Math.Exp(m_rgfLogprobs[iUnigram]);
						if (dCumulativeProb <= dProb) {
							return m_rgiLabels[iUnigram];
						}
						else {
							dCumulativeProb -= dProb;
						}
					}
				}
			}
		}

		public IVocab Vocab {
			get {
				return m_vocab;
			}
		}

		private void ChompHeader(StreamReader sr) {
			string s;
			// Every line before \data\ is skipped.
			while ((s = sr.ReadLine()) != null) {
				if (s == "\\data\\") break;
			}
			if (s == null) throw new Exception("Empty or invalid arpa file!");
		}

		// this function assumes that \data\ has already been read.
		private void GetNGramCounts(StreamReader sr) {
			// Both totals start at 1 for the reserved node 0. Highest-order n-grams never have
			// children, so they get no node slot: counts 10, 20, 30 give 61 token slots and 31
			// node slots.
			int iTotalTokens = 1;
			int iTotalNodes = 1;
			int iPrevCount = 0;
			while (true) {
				string sLine = ReadLine(sr);
				if (sLine.Trim().Length == 0) break;
				// Orders must be listed as 1, 2, 3 in sequence. A blank line ends the list.
				int N = GetNGramCount(sLine, this.m_liCounts.Count + 1);
				iTotalTokens += N;
				iTotalNodes += iPrevCount;
				iPrevCount = N;
				m_liCounts.Add(N);
			}
			m_rgfBackoffs = new float[iTotalNodes];
			m_rgfLogprobs = new float[iTotalTokens];
			m_rgiLabels = new int[iTotalTokens];
			m_rgiFirstChild = new int[iTotalNodes];
		}

		// this function assumes that the ngram count
		// reader has been read
		private int GetNGramCount(string sLine, int N) {
			if (!sLine.StartsWith("ngram ")) throw new Exception("Invalid ngram counts line " + sLine);
			string[] rgs = sLine.Substring(6).Split('=');
			if (rgs.Length != 2) throw new Exception("Invalid ngram counts line " + sLine);
			if (int.Parse(rgs[0]) != N) throw new Exception("Expecting " + N + "-grams; instead got " + rgs[0]);
			return int.Parse(rgs[1]);
		}

		// this function assumes that \data\ has already been read
		private void ReadNGrams(StreamReader sr) {
			for (int N = 0; N < m_liCounts.Count; N++) {
				foreach (WordList ngram in NGrams(sr, N)) {
					AddNgram(N + 1, ngram);
				}
			}
			string sEnd = ReadLine(sr);
			if (sEnd != "\\end\\") throw new Exception("Expecting \\end\\");
		}

		private IEnumerable<WordList> NGrams(StreamReader sr, int iN) {
			string sLine = ReadLine(sr);
			string sTarget = string.Format("\\{0}-grams:", iN + 1);
			if (sLine != sTarget) throw new Exception("Expecting line " + sTarget + "; got line " + sLine);
			// The same WordList is refilled and yielded for every line, so the caller must use it
			// before taking the next one.
			WordList xls = new WordList();
			for (int i = 0; i < m_liCounts[iN]; i++) {
				xls.Set(WhitespaceTokenize.Tokens(ReadLine(sr)));
				yield return xls;
			}
			// Each section must be followed by a blank line.
			ReadEmptyLine(sr);
			yield break;
		}

		// NB: this only adds a node, not the "backoff" part of a node
		private void AddNgram(int iN, WordList xls) {
			float fLogprob = float.Parse(xls[0]);
			if (xls.Count == iN + 2) {
				float fBackoff = float.Parse(xls[xls.Count - 1]);
			}
			int iNode;
			int iParentNode;
			int iVocabId;

			// Nodes are numbered in file order. Within a parent's range, children must therefore
			// arrive sorted by vocab id for FindChild's binary search to work.
			iNode = m_iNextNode++;
			if (iN == 1) { // a unigram
				iVocabId = m_vocab[xls[1]];
				// FindNode uses a vocab id directly as a unigram node, so a unigram's id must
				// equal its node index. A repeated unigram breaks this.
				if (iVocabId != iNode) {
					throw new Exception("uh oh... things don't match...");
				}
			}
			else {
				// find the parent node
				iParentNode = FindParent(iN - 1, xls);

				// if iParent doesn't a current set of children, make the range for this node
				if (m_rgiFirstChild[iParentNode] == -1) {
					// set the first child of this parent; also set the
					// first child of the "backoff" parent if it doesn't already have
					// children
					int i = iParentNode;
					while (i > 0 && m_rgiFirstChild[i] == -1) m_rgiFirstChild[i--] = iNode;
				}
			}

			// finally, add the unigram to the labels/logprobs array
			m_rgiLabels[iNode] = m_vocab[xls[iN]];
			m_rgfLogprobs[iNode] = float.Parse(xls[0]) * MultLog10ToLn;
			if (xls.Count == iN + 2) {
				m_rgfBackoffs[iNode] = float.Parse(xls[iN + 1]) * MultLog10ToLn;
				// -1 marks a node that has no children yet. When a later node gets its first
				// child, the childless nodes before it receive the same start, which gives them
				// empty ranges.
				m_rgiFirstChild[iNode] = -1; // default
			}
		}

		private int FindParent(int iN, WordList xls) {
			// The first word's vocab id is its unigram node. Each following word steps one level
			// down the trie.
			int iPrevVocab = m_vocab[xls[1]];
			for (int i = 2; i <= iN; i++) {
				int iNext = m_vocab[xls[i]];
				int iChild = FindChild(iPrevVocab, iNext);
				if (iChild == -1) throw new Exception("couldn't find parent!");
				iPrevVocab = iChild;
			}
			return iPrevVocab;
		}

		private int FindNode(int[] rgi) {
			return FindNode(rgi, 0, rgi.Length);
		}

		private int FindNode(int[] rgi, int iOffset, int iLength) {
			int iCurNode = rgi[iOffset];
			// A negative id has no node.
			if (iCurNode < 0) return -1;
			for (int i = 1; i < iLength; i++) {
				if (-1 == (iCurNode = FindChild(iCurNode, rgi[iOffset + i])))
					return -1;
			}
			return iCurNode;
		}

		private int FindChild(int iCurNode, int iVocabId) {
			int iStart = m_rgiFirstChild[iCurNode];
			// The last node's range runs to the end of the label array.
			int iEnd = iCurNode + 1 < m_rgiFirstChild.Length ? m_rgiFirstChild[iCurNode + 1] : m_rgiLabels.Length;
			while (iStart < iEnd) {
				int test = iStart + (iEnd - iStart) / 2;
				int dif = iVocabId - m_rgiLabels[test];
				if (dif == 0) return test;
				if (dif < 0) iEnd = test;
				else iStart = test + 1;
			}
			return -1;
		}

		private void ReadEmptyLine(StreamReader sr) {
			string s = sr.ReadLine();
			if (s == null) throw new Exception("Expecting empty line; instead found EOF!");
			if (s.Trim().Length != 0) throw new Exception("Expecting empty line; instead found " + s);
		}

		private string ReadLine(StreamReader sr) {
			string s = sr.ReadLine();
			if (s == null) throw new Exception("Expecting empty line; instead found EOF!");
			return s;
		}
	}
}
