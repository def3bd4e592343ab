/*
 * Counts n-grams of a whitespace-tokenized text file and writes each distinct one with its count
 * to a compact binary file, all from the constructor. A first pass counts token frequencies and
 * builds a locked vocabulary holding <s>, </s> and up to the 100,000 most frequent tokens. A
 * second pass loads every line as ids padded with boundary markers, then sorts the start offsets
 * by the n ids that follow each one. Equal n-grams then sit next to each other and are counted in
 * one scan. Each distinct n-gram is written prefix-compressed against the one written before it,
 * using WriteVarInt.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using System.IO;
using Common.IO;
using Common.Collections;
using Common.Utils;
using WordList = Common.Collections.XList<string>;

namespace Common.LanguageModeling
{
	public class GatherCounts
	{
		// loads the data into an array of tokens
		protected IVocab m_vocab;
		protected int m_iStartBoundary;
		protected int m_iEndBoundary;
		protected int m_iN;
		/// <summary>
		/// m_liToks holds the whole corpus as ids, plus m_iN trailing &lt;s&gt; ids so that reading
		/// n ids from any offset stays in range; m_liOffsets holds positions into it and is later
		/// sorted.
		/// </summary>
		protected List<int> m_liToks;
		protected List<int> m_liOffsets;

		/// <summary>
		/// Orders two offsets lexicographically by the m_iN ids starting at each, like suffixes cut
		/// to n tokens; the first nonzero id difference decides.
		/// </summary>
		private class X : IComparer<int>
		{
			private int m_iMax;
			private List<int> m_li;
			private int m_iN;

			public X(List<int> li, int iN)
			{
				m_li = li;
				m_iMax = li.Count;
				m_iN = iN;
			}

			public int Compare(int x, int y)
			{
				for (int i = 0; i < m_iN; i++) {
					int iDif = m_li[x] - m_li[y];
					if (iDif != 0)
						return iDif;
					x++;
					y++;
				}
				return 0;
			}
		}

		// this function initializes all of the variables
		// sets up in-memory tables for learning the vocab
		// then gathers the n-gram counts and writes them to the output file
		public GatherCounts(string sInfile, string sOutfile, int iN)
		{
			using (new Timer("picking vocabulary")) {

				Counter<string> mc;
				using (new Timer("gathering token counts")) {
					WordList xls = new WordList();
					mc = new Common.Collections.Counter<string>();
					foreach (string sLine in FileEnum.GetLines(sInfile)) {
						WhitespaceTokenize.Tokenize(sLine, xls);
						for (int i = 0; i < xls.Count; i++) {
							mc.Increment(xls[i]);
						}
					}
				}

				List<Pair<string, int>> li;
				using (new Timer("building list")) {
					li = new List<Common.Collections.Pair<string, int>>(mc.Count);
					foreach (KeyValuePair<string, int> kvp in mc) {
						// Counts are negated so that ascending order on the second element puts
						// the most frequent tokens first.
						li.Add(new Pair<string, int>(kvp.Key, -kvp.Value));
					}
					mc = null;
				}

				using (new Timer("sorting list"))
					li.Sort(new SecondPairComparer<string, int>());

				using (new Timer("building vocab")) {
					m_vocab = new Vocab();
					// The boundary markers get ids before any corpus token, so they are in the
					// vocabulary even when the 100,000 limit is reached.
					m_iStartBoundary = m_vocab["<s>"];
					m_iEndBoundary = m_vocab["</s>"];
					Logger.WriteLine("Total tokens: {0}", li.Count);
					int iMaxN = Math.Min(100000, li.Count);
					for (int i = 0; i < iMaxN; i++) {
						int iTokid = m_vocab[li[i].First];
						if (i < 10) {
							Logger.WriteLine("tokid {0,10}: string {1,20}, freq {2}", iTokid, li[i].First, -li[i].Second);
						}
					}
					m_vocab.Lock();
				}
			}

			using (new Timer("gathering counts")) {
				m_iN = iN;
				m_liToks = new List<int>();

				int iMaxTokens = 0;
				using (new Timer("loading tokens")) {
					WordList xls = new WordList();
					foreach (string sLine in FileEnum.GetLines(sInfile)) {
						// Each line is preceded by n - 1 start markers so its first words begin
						// full n-grams, and followed by one end marker; with n = 1 no start marker
						// is added.
						for (int j = 1; j < iN; j++) {
							m_liToks.Add(m_iStartBoundary);
						}
						WhitespaceTokenize.Tokenize(sLine, xls);
						for (int i = 0; i < xls.Count; i++) {
							m_liToks.Add(m_vocab[xls[i]]);
							iMaxTokens++;
						}
						m_liToks.Add(m_iEndBoundary);
					}
				}
				Logger.WriteLine("Read {0} tokens.", iMaxTokens);

				m_liOffsets = new List<int>(m_liToks.Count);
				using (new Timer("build offset array")) {
					for (int i = 0; i < m_liToks.Count; i++) {
						m_liOffsets.Add(i);
					}
					// The padding is appended after the offsets are built, so no offset points
					// into it; it only keeps the comparer and the writers from reading past the
					// end.
					for (int j = 0; j < m_iN; j++) {
						m_liToks.Add(m_iStartBoundary);
					}

				}
				using (new Timer("sorting offsets"))
					m_liOffsets.Sort(new X(m_liToks, m_iN));

				// Empty input returns here, before the output file is created.
				if (m_liOffsets.Count == 0) return;

				int iDistinctNGrams = 0;
				using (new Timer("writing results")) {
					using (Stream fs = new FileStream(sOutfile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan)) {

						int n = 0;
						// iLastOffset stands for the run being counted and iLastNextLastOffset for
						// the run written before it, which AddNGram uses as the base for prefix
						// compression.
						int iLastNextLastOffset = -1;
						int iLastOffset = -1;
						int iOffset;
						for (int i = 0; i < m_liOffsets.Count; i++) {
							iOffset = m_liOffsets[i];
							if (!ValidNGram(iOffset)) continue;
							if (SameAsLastNGram(iLastOffset, iOffset)) {
								n++;
								continue;
							}
							else {
								if (n > 0) {
									AddNGram(fs, iLastNextLastOffset, iLastOffset, n);
									iDistinctNGrams++;
								}
							}

							iLastNextLastOffset = iLastOffset;
							iLastOffset = iOffset;
							n = 1;
						}
						if (n > 0) {
							AddNGram(fs, iLastNextLastOffset, iLastOffset, n);
							iDistinctNGrams++;
						}
					}
				}
				Logger.WriteLine("Found {0} distinct n-grams.", iDistinctNGrams);
			}
		}

		// NB: assumes that the vocab has already been created
		protected void AddNGram(Stream fs, int iNextLastOffset, int iOffset, int iCount)
		{
			// The first n-gram has no predecessor, so it is written as a shared-prefix length of 0
			// followed by all n ids.
			if (iNextLastOffset == -1) {
				WriteVarInt(fs, 0);
				for (int i = 0; i < m_iN; i++) {
					WriteVarInt(fs, m_liToks[iOffset + i]);
				}
			}
			else {
				// Otherwise it writes the shared-prefix length, then the id difference at the
				// first differing position (positive, since offsets are sorted), then the
				// remaining ids. Example: previous 4 7 9 and current 4 8 2 give 1, 1, 2, then the
				// count.
				int i = 0;
				for (; i < m_iN; i++) {
					if (m_liToks[iOffset + i] != m_liToks[iNextLastOffset + i]) {
						break;
					}
				}
				WriteVarInt(fs, i);
				WriteVarInt(fs, m_liToks[iOffset + i] - m_liToks[iNextLastOffset + i]);
				i++;
				for (; i < m_iN; i++) {
					WriteVarInt(fs, m_liToks[iOffset + i]);
				}
			}
			WriteVarInt(fs, iCount);
		}

		protected void WriteVarInt(Stream s, int i) {
			uint ui;
			if (i >= 0)
				ui = (uint)i;
			else {
				s.WriteByte(254);
				ui = (uint)-i;
			}
			// One byte for 0..127; two bytes below 16384, with a first byte in 128..191; three
			// bytes below 4063232 (62 × 65536), with a first byte in 192..253; otherwise 255 and
			// the four BitConverter bytes. A leading 254 marks a negative value. Example: 300 is
			// written as 129, 44.
			if (ui < 128) {
				s.WriteByte((byte)ui);
			}
			else if (ui < 16384) {
				s.WriteByte((byte)(ui >> 8 | 128));
				s.WriteByte((byte)(ui & 255));
			}
			else if (ui < 4063232) {
				s.WriteByte((byte)(ui >> 16 | 128 + 64));
				s.WriteByte((byte)(ui >> 8 & 255));
				s.WriteByte((byte)(ui & 255));
			}
			else {
				s.WriteByte(255);
				s.Write(BitConverter.GetBytes(i), 0, 4);
			}
		}

		protected bool SameAsLastNGram(int iOldOffset, int iNewOffset) {
			if (iOldOffset == -1) return false;
			for (int i = m_iN - 1; i >= 0; i--) {
				if (m_liToks[iOldOffset + i] != m_liToks[iNewOffset + i]) return false;
			}
			return true;
		}

		// returns true if the offset is not OOB, and if this ngram 
		// doesn't end in a "start of sentence token"
		protected bool ValidNGram(int iOffset) {
			if (iOffset == -1) return false;
			if (m_iN == 1) return true;
			// Example with n = 3 and the line a b: the tokens are <s> <s> a b </s>, and offsets 0
			// to 2 are valid. If another line follows, offset 3 ends on that line's first start
			// marker and is rejected. At the end of the corpus, this bounds test rejects the last
			// offsets instead.
			if (iOffset + m_iN - 1 >= m_liOffsets.Count) return false;
			if (m_liToks[iOffset + m_iN - 1] == m_iStartBoundary) return false;
			return true;
		}
	}
}
