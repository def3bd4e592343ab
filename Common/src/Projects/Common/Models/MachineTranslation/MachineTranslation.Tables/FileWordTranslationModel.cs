/*
 * Loads word translation probabilities from a file of space-separated "source target probability"
 * lines into a compact table and answers lookups with a floor. The file is read twice. First,
 * AddPair collects each target's distinct source ids in sorted order and MakeArrays lays them out
 * contiguously. Then the second pass stores each probability at the offset GetOffset finds. Prob
 * returns m_fUnkProb for pairs not in the table and for stored values below it.
 */
using System;
using System.Collections.Generic;

using Common.Collections;
using Common.IO;
using Common.Text;

namespace Common.MT.WordAlignment
{
	public class FileWordTranslationModel : IWordTranslationModel
	{
		protected Vocab m_vocabSrc;
		protected Vocab m_vocabTgt;
		protected int[] m_rgiTgt;
		protected int[] m_rgiSrcOffset;
		protected float[] m_rgfProb;
		protected float m_fUnkProb;

		public FileWordTranslationModel(Vocab vSrc, Vocab vTgt, string sFile, float fUnkProb)
		{
			m_fUnkProb = fUnkProb;
			m_vocabSrc = vSrc;
			m_vocabTgt = vTgt;
			List<List<int>> lli = new List<List<int>>();
			foreach (string s in FileEnum.GetLines(sFile))
			{
				string[] rgs = s.Split(' ');
				AddPair(lli, m_vocabSrc[rgs[0]], m_vocabTgt[rgs[1]]);
			}
			MakeArrays(lli);
			foreach (string s in FileEnum.GetLines(sFile))
			{
				string[] rgs = s.Split(' ');
				int i = GetOffset(m_vocabSrc[rgs[0]], m_vocabTgt[rgs[1]]);
				m_rgfProb[i] = float.Parse(rgs[2]);
			}
		}
		/// <summary>
		/// Example: target 0 with sources {3, 7} and target 1 with {2} give m_rgiTgt = [0, 2, 3]
		/// and m_rgiSrcOffset = [3, 7, 2]; the extra end entry bounds the last target's range.
		/// </summary>
		private void MakeArrays(List<List<int>> lli)
		{
			int cTarget = lli.Count;
			int cTotalSource = 0;
			foreach (List<int> rgi in lli) cTotalSource += rgi.Count;
			m_rgfProb = new float[cTotalSource];
			m_rgiTgt = new int[cTarget + 1];
			m_rgiSrcOffset = new int[cTotalSource];
			int c = 0;
			for (int iTarget = 0; iTarget < cTarget; iTarget++)
			{
				m_rgiTgt[iTarget] = c;
				List<int> rgiSrc = lli[iTarget];
				foreach (int iSource in rgiSrc) m_rgiSrcOffset[c++] = iSource;
			}
			m_rgiTgt[cTarget] = c;
		}

		/// <summary>
		/// A binary-search insert keeps each list sorted and free of duplicates; a repeated pair is
		/// ignored here, while in the second pass the later line's probability overwrites the
		/// earlier one.
		/// </summary>
		private void AddPair(List<List<int>> lli, int iSource, int iTarget)
		{
			while (lli.Count <= iTarget) lli.Add(new List<int>());
			List<int> rgi = lli[iTarget];
			if (rgi.Count == 0)
			{
				rgi.Add(iSource);
				return;
			}
			int start = 0;
			int end = rgi.Count - 1;
			while (start <= end)
			{
				int middle = start + (end - start) / 2;
				int result = iSource - rgi[middle];
				if (result < 0)
					end = middle - 1;
				else if (result > 0)
					start = middle + 1;
				else if (result == 0)
					return;
			}
			rgi.Insert(start, iSource);
		}

		/// <summary>
		/// Returns the offset into m_rgiSrcOffset for the array.
		/// </summary>
		private int GetOffset(int iSource, int iTarget)
		{
			// Targets beyond the table have no range and report -1.
			if (iTarget + 1 >= m_rgiTgt.Length) return -1;
			int start = m_rgiTgt[iTarget];
			int end = m_rgiTgt[iTarget + 1] - 1;
			while (start <= end)
			{
				int middle = start + (end - start) / 2;
				int result = iSource - m_rgiSrcOffset[middle];
				if (result == 0) return middle;
				if (result < 0)
					end = middle - 1;
				else
					start = middle + 1;
			}
			return -1;
		}

		public float Prob(int iSource, int iTarget)
		{
			int i = GetOffset(iSource, iTarget);
			if (i == -1) return m_fUnkProb;
			float fProb = m_rgfProb[i];
			if (fProb < m_fUnkProb) return m_fUnkProb;
			return fProb;
		}

		public IEnumerable<Pair<int, int>> Keys()
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
