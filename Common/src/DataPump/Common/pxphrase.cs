/*
 * Builds the names of phrase-table intermediate and output files by adding suffixes to one base
 * phrase-pair path. Every name except the parameter file gets ".gz" appended when the compressed
 * flag is set.
 */
using System;
using System.Collections.Generic;
using Common.MT.PhraseExtraction;

namespace Common.MT.PhraseExtraction
{
	public class PhraseTableBuilderFileNames
	{
		private string m_sPhrasePairFile;
		private bool m_fCompressed;
		public PhraseTableBuilderFileNames(string sPhrasePairFile, bool fCompressed)
		{
			m_sPhrasePairFile = sPhrasePairFile;
			m_fCompressed = fCompressed;
		}
		public string IntermediateFile(int pass, bool fSorted)
		{
			return IntermediateFile(pass, fSorted, false);
		}
		public string IntermediateFile(int pass, bool fSorted, bool multipleFiles)
		{
			// Pass 3 maps to ".counts" and other passes to ".passN". multipleFiles inserts a ".*"
			// wildcard, so pass 2 sorted and compressed gives "base.*.pass2.sorted.gz".
			string res = m_sPhrasePairFile + (multipleFiles ? ".*" : "") + ((pass == 3) ? ".counts" : string.Format(".pass{0}", pass));
			if (fSorted)
			{
				res += ".sorted";
			}
			if (m_fCompressed)
			{
				res += ".gz";
			}
			return res;
		}
		public string IntermediateFileSorted(string filename)
		{
			// Strips a trailing ".gz" first so ".sorted" goes before it. "x.pass1.gz" becomes
			// "x.pass1.sorted.gz", or "x.pass1.sorted" when uncompressed.
			string res = filename.EndsWith(".gz") ? filename.Remove(filename.Length - ".gz".Length) : filename;
			res += ".sorted";
			if (m_fCompressed)
			{
				res += ".gz";
			}
			return res;
		}
		public string ParameterFile()
		{
			return m_sPhrasePairFile + ".phraseExtractionParameters";
		}
		public string SortedOriginalTableFile()
		{
			string res = m_sPhrasePairFile + ".orig.sorted";
			if (m_fCompressed)
			{
				res += ".gz";
			}
			return res;
		}
		public string CountsNoAlignOrientFile()
		{
			string res = m_sPhrasePairFile + ".counts.noAlignOrient";
			if (m_fCompressed)
			{
				res += ".gz";
			}
			return res;
		}
	}
}
