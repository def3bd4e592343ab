/*
 * Builds one phrase table per topic, weighting each extracted phrase pair by its sentence's topic
 * distribution. The constructor reads one float vector per alignment from the topic file and
 * extracts phrases. Each pair is written with its sentence's vector, and that vector is added to
 * per-topic source and target totals. The file is then sorted externally, equal pairs are merged,
 * and relative-frequency scores go to files suffixed _0, _1 and so on. WordSizeChecker caps phrase
 * spans by word count. DryadWordPair is a word-pair record with a selectable sort order, binary
 * serialization and additive merging.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using Common.Collections;
using Common.Parallel;
using Common.Text;
using Common.MT.WordAlignment;
using Common.Utils;
using Common.IO;
using System.Text;

namespace Common.MT.PhraseExtraction
{
	public class WeightedPhraseTableBuilder
	{
		public WeightedPhraseTableBuilder(string sPhrasePairFile, IEnumerable<WordAlignedPair> alignments, IPhraseExtractor ipe, 
		                              	  ISizeChecker isc, List<IPhraseScorer> lips, 
		                              	  bool fIncludeAlignment,string topicFile)
		{
			// Line k of the topic file must belong to the k-th alignment, because GetAllPhrases
			// looks up vectors by alignment position.
			List<float[]> topicProb=loadTopicFile(topicFile);
			using (new Timer("Extracting phrases"))
            {        	
			    GetAllPhrases(alignments, ipe, isc, sPhrasePairFile,topicProb);
                
            }
            
			// sort it
            string sPhrasePairSorted = sPhrasePairFile + ".sorted";
            using (new Timer("Sorting phrases"))
            {
            	// Sorting puts identical source and target pairs next to each other, which
            	// EnumPhrasePairInfo relies on to merge them; the unsorted file is deleted once
            	// the sorted copy exists.
            	Sort(sPhrasePairFile, sPhrasePairSorted);
            	File.Delete(sPhrasePairFile);
            }
            
            // The topic count is the length of the first vector, so the topic file must not be
            // empty and every vector is expected to have this length.
            int iTopicCount=topicProb[0].Length;
             using (new Timer("Creating phrase table"))
             {
             	StreamWriter[] swPhrasePairs=new StreamWriter[iTopicCount];
				for (int i=0;i<iTopicCount;i++){
					swPhrasePairs[i]=new StreamWriter(sPhrasePairFile+"_"+i);
				}
				foreach (WeightedPhrasePairInfo ppi in EnumPhrasePairInfo(sPhrasePairSorted))
       			{
       				for (int i=0;i<iTopicCount;i++){
		                // A topic is skipped when either phrase has zero total weight in it, which
		                // also keeps the divisions below from dividing by zero.
		                if(m_pcSource[ppi.SourcePhrase][i] == 0 || m_pcTarget[ppi.TargetPhrase][i] == 0)
		                            continue;
		                
		                // Both scores are relative frequencies within topic i: with pair weight
		                // 0.6, source total 1.2 and target total 2.4, forwProb is 0.5 and backProb
		                // is 0.25.
		                double forwProb = (double) (ppi.Counts[i])/(double)m_pcSource[ppi.SourcePhrase][i];
		                double backProb = (double) (ppi.Counts[i])/(double)m_pcTarget[ppi.TargetPhrase][i];
		                if (forwProb == 0 || backProb == 0)
		                    continue;                
		                // Each output line holds the two probabilities, then one value per scorer
		                // in list order, then the fixed value 2.71828.
		                string sItem = string.Format("{0} {1}", forwProb, backProb);
		                foreach(IPhraseScorer ips in lips)
		                {
		                    sItem += string.Format(" {0}", ips.ScorePhrase(ppi));    
		                }
		                sItem += " 2.71828";
		                
		                if(fIncludeAlignment)
		                {
		                    swPhrasePairs[i].WriteLine("{0} ||| {1} ||| {2} ||| {3}",
		                        ppi.SourcePhrase, ppi.TargetPhrase, ppi.MostCommonAlignment, sItem);
		                }
		                else
		                {
		                    swPhrasePairs[i].WriteLine("{0} ||| {1} ||| {2}",
		                        ppi.SourcePhrase, ppi.TargetPhrase, sItem);
		                }
       				}
       			}
       			// Closing each writer flushes its buffered lines to that topic's file.
       			for (int i=0;i<iTopicCount;i++){
					swPhrasePairs[i].Close();
				}
             }
		}
		
		//each line: Source ||| Target ||| count1 count2 count3
		
		List<float[]> loadTopicFile(string topicFile){
			// Each line becomes one vector through getFloatVector, kept in file order.
			List<float[]> tmp=new List<float[]>();
			foreach(string l in FileEnum.GetLines(topicFile)){
				tmp.Add(getFloatVector(l));
			}
			return tmp;
		}
		
		public class WeightedPhrasePairInfo : PhrasePairInfo
        {
			/// <summary>
			/// Fields are split on the delimiter with its surrounding spaces, matching the lines
			/// WritePhrase emits.
			/// </summary>
			private static string[] rgsSplit = new string[] { " ||| " };
            public float[] Counts;
            
            /// <summary>
            /// The third field holds the topic vector written by WritePhrase, scaled by iCount; a
            /// line counted three times with vector 0.2 0.8 starts as 0.6 2.4.
            /// </summary>
            public WeightedPhrasePairInfo(string s, int iCount) 
            {
                string[] rgs = s.Split(rgsSplit,StringSplitOptions.None);

                SourcePhrase = rgs[0];
                TargetPhrase = rgs[1];
                SourceWords = SourcePhrase.Split(new char[] { ' ' });
                TargetWords = TargetPhrase.Split(new char[] { ' ' });
               	Counts=getFloatVector(rgs[2]);
               	for (int i=0;i<Counts.Length;i++) Counts[i]*=iCount;
            }
            
            /// <summary>
            /// Adds iCounts to Counts only when s has this pair's source and target, and returns
            /// whether it did; iCounts must not be longer than Counts.
            /// </summary>
            public bool UpdateThisPhrase(string s, float[] iCounts)
            {
                string[] rgs = s.Split(rgsSplit, StringSplitOptions.None);
                if (rgs[0].Equals(SourcePhrase) && rgs[1].Equals(TargetPhrase))
                {
                	for (int i=0;i<iCounts.Length;i++){
                    	Counts[i]+=iCounts[i];
                    }
                    return true;
                }
                return false;
            }
            
        }
        
        /// <summary>
        /// Groups the sorted lines into one WeightedPhrasePairInfo per source-target pair.
        /// CountEnum supplies each line with a count. A line matching the current pair has its
        /// scaled vector added; any other line first yields the current pair and then starts a new
        /// one. The last group is therefore yielded after the loop.
        /// </summary>
        private IEnumerable<WeightedPhrasePairInfo> EnumPhrasePairInfo(string sPhrasePairSorted)
        {
            WeightedPhrasePairInfo ppiCurrent = null;
            foreach (Pair<string, int> ss in CountEnum<string>.E(FileEnum.GetLines(sPhrasePairSorted)))
            {
                if (ppiCurrent == null)
                {
                    ppiCurrent = new WeightedPhrasePairInfo(ss.First, ss.Second);
                    continue;
                }

                // A temporary object is built only to get this line's vector already scaled by its
                // count.
                if (ppiCurrent.UpdateThisPhrase(ss.First, new WeightedPhrasePairInfo(ss.First, ss.Second).Counts))
                {
                    continue;
                }

                // otherwise we have a new phrase
                yield return ppiCurrent;
                ppiCurrent = new WeightedPhrasePairInfo(ss.First, ss.Second);
            }
            // if we're here, we should yield the final phrase
            if (ppiCurrent != null)
            {
                yield return ppiCurrent;
            }
        }
		
	    /// <summary>
	    /// The counter i is 1-based after its increment, so probs[i-1] is the current alignment's
	    /// vector; the topic file needs at least as many lines as there are alignments.
	    /// </summary>
	    private void GetAllPhrases(IEnumerable<WordAlignedPair> alignments, IPhraseExtractor ipe, ISizeChecker isc, 
	                               string sPhrasePairFile, List<float[]> probs)
	    {
	        Encoding encNoBOM = new UTF8Encoding(false);
	        using (StreamWriter sw = new StreamWriter(sPhrasePairFile, false, encNoBOM))
	        {
	            int i=0;
	
	            foreach (WordAlignedPair a in alignments)
	            {
	                if (++i % 1000 == 0)
	                {
	                    Logger.WriteLine("Alignment {0}", i);
	                }
	                // The size checker is told of each new alignment before that alignment's
	                // phrases are enumerated and filtered.
	                isc.NewAlignment(a);
					
	                foreach (PhraseBound pb in ipe.Phrases(a, isc,true))
	                {
	                    if (isc.FitsWithinLimits(a, pb))
	                    {
	                        // create each of the phrases
	                        WritePhrase(a, pb, sw,probs[i-1]); 
	                    }
	                }
	            }        
	        }
	    }   
	    
	    /// <summary>
	    /// Adds the sentence's topic vector to both phrases' per-topic totals and appends "source
	    /// ||| target ||| v1 v2 ..." to the unsorted file. sProb begins with a space, which
	    /// supplies the space after the last delimiter.
	    /// </summary>
	    private void WritePhrase(WordAlignedPair a, PhraseBound pb, StreamWriter swPhrases,float[] prob)
        {
            string sSource = GetPhrase(a, true, pb.Source);
            string sTarget = GetPhrase(a, false, pb.Target);
	        
	            // update the counts
            m_pcSource.Increment(sSource,prob);
            m_pcTarget.Increment(sTarget,prob);
	            
            string sProb = "";
            foreach(float p in prob){
            	float tmp=(float)p ;
            	sProb+=" "+tmp;
            }
            //write phrase
            swPhrases.WriteLine("{0} ||| {1} |||{2}", sSource, sTarget,sProb);
        }
	    
	    /// <summary>
	    /// Lists the bidirectional links inside the phrase box as offsets from the box's corner,
	    /// sorted and space-separated; with source span [2,5), target span [4,6) and a link 3-5,
	    /// the result is "1-1".
	    /// </summary>
	    private string GetAlign(WordAlignedPair a, PhraseBound pb)
        {
            List<Pair<int,int>> lp = new List<Pair<int, int>>();
            foreach (WordAlignedPair.Association ass in a.Associations)
            {
                if (ass.Type != WordAlignedPair.AssociationType.Bidi)
                {
                    continue;
                }
                if(ass.Source >= pb.Source.First && ass.Source < pb.Source.Second
                    && ass.Target >= pb.Target.First && ass.Target < pb.Target.Second)
                {
                    lp.Add(new Pair<int,int>(ass.Source - pb.Source.First, ass.Target - pb.Target.First));
                }
            }
            lp.Sort(new PairCompare<int,int>());
            StringBuilder sb = new StringBuilder();

            bool fHit = true;
            foreach (Pair<int, int> p in lp)
            {
                if(fHit)
                {
                    fHit = false;
                }
                else
                {
                    sb.Append(' ');
                }
                sb.AppendFormat("{0}-{1}", p.First, p.Second);
            }            
            return sb.ToString();
        }

        /// <summary>
        /// Joins the words from position First up to but excluding Second with single spaces, taken
        /// from the source side when fSource is set and otherwise from the target; an empty range
        /// gives an empty string.
        /// </summary>
        private string GetPhrase(WordAlignedPair a, bool fSource, Pair<int, int> pair)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = pair.First; i < pair.Second; i++)
            {
                if (i != pair.First)
                {
                    sb.Append(' ');
                }
                sb.Append(fSource?a.Source(i):a.Target(i));
            }
            
            return sb.ToString();
        }
	    
		/// <summary>
		/// Runs the external asort.exe from sIn into sOut; any nonzero exit code throws.
		/// </summary>
		private static void Sort(string sIn, string sOut)
        {
        	
            int iRes = Shell.Run("asort.exe", string.Format(@"-e 300 -o ""{0}"" ""{1}""", sOut, sIn));
            if (iRes != 0)
            {
                throw new Exception("Sort failed!");
            }
        }
		
		/// <summary>
		/// Splits on single spaces and parses each token. Empty or unparsable tokens stay 0 but
		/// still take a slot, so "1  2" gives 1, 0 and 2; parse failures are logged.
		/// </summary>
		private static float[] getFloatVector(string s) {
            string[] els=s.Split(new char[] {' '});
            
            float[] tmp=new float[els.Length];
            for(int i=0;i<els.Length;i++){
            	if(els[i].Length == 0)
            		continue;
            	
            	try{
            		tmp[i]=float.Parse(els[i]);
            	}
            	catch {
            		Logger.WriteLine("Invalid number: "+els[i]);
            	}
            }
        	return tmp;
        }
		
		//get count of topics for phrase
		private PhraseTopicCounter m_pcSource = new PhraseTopicCounter();
		/// <summary>
		/// Together with m_pcSource, holds the summed topic vectors of every occurrence of each
		/// phrase; WritePhrase fills them and the constructor uses them as denominators.
		/// </summary>
		private PhraseTopicCounter m_pcTarget = new PhraseTopicCounter();
	}
	
    /// <summary>
    /// Accepts a phrase only when its half-open spans cover at most m_iSize words: with size 3,
    /// [2,5) fits and [2,6) does not. It keeps no per-alignment state, so NewAlignment does
    /// nothing.
    /// </summary>
    public class WordSizeChecker : ISizeChecker
    {
        protected int m_iSize;
        public WordSizeChecker(int iSize)
        {
            m_iSize = iSize;
        }

        #region ISizeChecker Members

        public void NewAlignment(WordAlignedPair a)
        {
        }

        public bool SourceFitsWithinLimits(WordAlignedPair a, int iSourceStart, int iSourceEnd)
        {
            return (iSourceEnd - iSourceStart) <= m_iSize;
        }

        /// <summary>
        /// Both the source span and the target span must fit.
        /// </summary>
        public bool FitsWithinLimits(WordAlignedPair a, PhraseBound pb)
        {
            return
                ((pb.Source.Second - pb.Source.First) <= m_iSize && 
                 (pb.Target.Second - pb.Target.First) <= m_iSize);
        }

        #endregion

    }
    
   
    
    /// <summary>
    /// Word-pair record whose sKey chooses the comparison order, while equality and hashing look
    /// only at source and target.
    /// </summary>
    [Serializable]
    public class DryadWordPair : IEquatable<DryadWordPair>, IReadWriteBinary, IComparable<DryadWordPair>, IDryadSort
    {
        public enum WPSortKey { pair = 0, target = 1, ipair = 2, source = 3};

        public string source;
        public string target;
        public int iJoint;
        public double ForwLexProb;
        public double BackwLexProb;
      
        public WPSortKey sKey;


        public DryadWordPair() { }

        public DryadWordPair(string s, string t) 
        {
            source = s;
            target = t;
            iJoint = 0; ForwLexProb = BackwLexProb = 0;
        }
        public string WordPair
        {
            get {
                return source + OnePhrasePair.Div + target;
            }
        }
        public override string ToString()
        {
            string tmp = string.Format("{0} {1} {2:g8} {3:g8} {4}",source,target,ForwLexProb,BackwLexProb,iJoint);
            return tmp;
        }

        #region IComparable<WordPair> Members

        /// <summary>
        /// Every order compares ordinally. Pair sorts by source then target, and ipair by target
        /// then source. Source sorts by source alone, and target, like any other key value, by
        /// target alone.
        /// </summary>
        public int CompareTo(DryadWordPair other)
        {
            switch (sKey)
            {
                case WPSortKey.pair:
                    {
                        int i = String.CompareOrdinal(source, other.source);
                        if (i != 0) return i;
                        return String.CompareOrdinal(target, other.target);
                    }
                case WPSortKey.ipair:
                    {
                        int i = String.CompareOrdinal(target, other.target);
                        if (i != 0) return i;
                        return String.CompareOrdinal(source, other.source);
                    }
                case WPSortKey.source:
                    return String.CompareOrdinal(source, other.source);
                default:
                    return String.CompareOrdinal(target, other.target);
            }
             
        }

        #endregion

        #region IEquatable<WordPair> Members

        public bool Equals(DryadWordPair other)
        {
            return source == other.source && target == other.target;
        }

        #endregion
     

        #region IReadWriteBinary Members

        /// <summary>
        /// Hashing the combined WordPair string agrees with Equals, since equal source and target
        /// give the same string.
        /// </summary>
        public override int GetHashCode()
        {
            return WordPair.GetHashCode();
        }

        /// <summary>
        /// Fields are read in the order WriteBinary writes them. End of stream on the first string
        /// returns null to signal that no records remain, while running out later still throws.
        /// </summary>
        public object ReadBinary(SerializationBuffer sb)
        {
            DryadWordPair wp = new DryadWordPair();
            try
            {
                wp.source = sb.ReadString();
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            wp.target = sb.ReadString();
            wp.ForwLexProb = sb.ReadDouble();
            wp.BackwLexProb = sb.ReadDouble();
            wp.iJoint = sb.ReadInt();
            WPSortKey k = (WPSortKey)sb.ReadByte();
            wp.sKey = k;
            return wp;
        }
          
        
        public void WriteBinary(SerializationBuffer sb)
        {
            sb.WriteString(source);
            sb.WriteString(target);
            sb.WriteDouble(ForwLexProb);
            sb.WriteDouble(BackwLexProb);
            sb.WriteInt(iJoint);
       
            byte k = (byte)sKey;
            sb.WriteByte(k);
        }
        #endregion

        #region IDryadSort Members

        public void SetSortingKey(object k)
        {
            sKey = (WPSortKey)k;
        }

        /// <summary>
        /// Merging sums the joint count and both probabilities and leaves the words unchanged.
        /// </summary>
        public void AggregateMe(object other)
        {
            DryadWordPair wpOther = (DryadWordPair)other;
            iJoint += wpOther.iJoint;
            ForwLexProb += wpOther.ForwLexProb;
            BackwLexProb += wpOther.BackwLexProb;
        }
        #endregion
    }

}
