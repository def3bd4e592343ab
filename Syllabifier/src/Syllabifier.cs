/*
 * Syllabifies words by inserting interpuncts ("·") at syllable boundaries. It first looks the word
 * up in a dictionary of dotted forms, and otherwise runs a beam search scored by a linear model
 * over hashed features. It also trains that model with a structured perceptron. Extend builds
 * Candidate nodes, a backward-linked chain with one node per character plus an end node, and
 * DimMap hashes each node's feature strings into a 2^20-slot weight array. DotProdConsumer sums
 * those weights into scores and UpdateConsumer adds to them; in training both share one array, so
 * every update changes later scores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Syllabify
{
    public class Syllabifier
	{
		/// <summary>
		/// Indexed by DimMap's result, so it must hold at least 1048576 entries; its length comes
		/// from the first line of the weights file.
		/// </summary>
		protected double[] _weights;
		/// <summary>
		/// Maps each dictionary line with its interpuncts removed to the full dotted line. A later
		/// line with the same letters replaces an earlier one, and keys keep the file's case, so
		/// lookups are case-sensitive.
		/// </summary>
		private Dictionary<string, string> _dict;
		/// <summary>
		/// Twenty bits gives 1048576 feature slots, matching the dim Train allocates and the
		/// 0xFFFFF mask in DimMap.
		/// </summary>
		internal const int HashBits = 20;
		internal const int HashSeed = 10230103;
        public Syllabifier(string dir)
        {
            _weights = LoadWeights(Path.Combine(dir, "weights"));
            _dict = new Dictionary<string, string>();
            // Each line is a dotted word such as "syl·la·ble", stored under the key "syllable".
            foreach(var x in File.ReadLines(Path.Combine(dir, "dictionary")))
            {
                string splits = x.Replace("·","");
                _dict[splits] = x; 
            }
        }

		/// <summary>
		/// Reads the format SaveWeights writes: a count line, then one invariant-culture double per
		/// line. A file shorter than its count makes Parse fail on the null that ReadLine returns.
		/// </summary>
		private static double[] LoadWeights(string weightsName) {
			using (StreamReader reader = new StreamReader (weightsName)) {
				int dim = Int32.Parse (reader.ReadLine(), CultureInfo.InvariantCulture);
				var weights = new double[dim];
				for (int i = 0; i < dim; i++) {
					weights [i] = Double.Parse (reader.ReadLine(), CultureInfo.InvariantCulture);
				}
				return weights;
			}
		}

		private static void SaveWeights(string modelfile, double[] weights) {
			using (StreamWriter writer = new StreamWriter (modelfile)) {
				writer.WriteLine (weights.Length);
				for (int i = 0; i < weights.Length; i++) {
					writer.WriteLine (weights [i].ToString (CultureInfo.InvariantCulture));
				}
			}
		}

        /// <summary>Syllabify a word into syllables using the weights and dictionary
        /// provided by this class. Syllables are separated by interpuncts ("·")
        /// Non-alphabetic characters will be ignored, and preceed/succeed the results.
        /// May produce incorrec results for words included in the dictionary with different
        /// symblo sets
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public string Syllabify(string word)
        {
            // hack to remove numerics
            var length = word.Length;
            // start moves forward to the first letter and end moves back past trailing
            // non-letters. For "(hello)," that gives start 1 and end 6, and the result is "(" +
            // syllabified "hello" + "),".
            var start = 0;
            var end = word.Length;
            for (; start < length; start++)
                if (Char.IsLetter(word[start])) break;
            // The end loop stops at start+1 without testing word[start]. For a word with no
            // letters, start reaches length, the middle is empty, and the whole word comes back
            // unchanged as the prefix.
            for (; end - 1 > start; end--)
                if (Char.IsLetter(word[end-1])) break;
            if (start == 0 && end == length)
                return SyllabifyInt(word);
            return (start > 0 ? word.Substring(0, start) : "") + SyllabifyInt(word.Substring(start, end - start)) + (end < length ? word.Substring(end) : "");
        }
        

		/// <summary>Syllabify a word into syllables using the weights and dictionary
		/// provided by this class. Syllables are separated by interpuncts ("·")
		/// </summary>
		/// <param name="word"></param>
		/// <returns></returns>
		protected string SyllabifyInt(string word)
		{
            // The dictionary is checked with the exact, un-lowercased text; only misses reach the
            // model.
            if (_dict.ContainsKey(word))
                return _dict[word];
            if (String.IsNullOrWhiteSpace(word)) // simple case
                return word;

			// The search runs on the lowercased word, but its positions index the original word
			// below, so the output keeps the original case; this relies on invariant lowercasing
			// keeping the length.
			Candidate cdt = BeamSearch (word.ToLowerInvariant(), new DotProdConsumer { DimMap = DimMap, Value = 0, Weights = _weights });
			return SyllablesFromCandidate (word, cdt);
		}
        private static string SyllablesFromCandidate(string word, Candidate cdt)
        {
            StringBuilder sb = new StringBuilder();
            // The search returns the end node at Pos == word.Length, which has no character, so
            // the walk starts from its prefix. Nodes come last character first, each appending its
            // char after an optional '·'. The final reverse turns a Split at position i into a
            // boundary after character i: for "abc" with Split at 0 the builder holds "cb·a" and
            // the result is "a·bc".
            cdt = cdt.Prefix; // ignore the initial concatenation
            for (; cdt != null; cdt = cdt.Prefix) {
                if (cdt.Split)
                    sb.Append ('·');
                sb.Append (word [cdt.Pos]);
            }
            return new string(sb.ToString().Reverse().ToArray());
        }

		/// <summary>Train a phoneme syllabification model by using a structured
		/// perceptron. 
		/// </summary>
		public static void Train(string data, string modelfile) 
		{
			// 1048576 is 2^20, the range DimMap produces. Ten epochs are run, and each epoch is
			// also saved as modelfile.N.
			double[] weights = PerceptronTrain (GetData (data), 1048576, DimMap, 10, modelfile);
			SaveWeights (modelfile, weights);
		}

		public static int DimMap(string s)
		{
			// Keeps the low 20 bits of the 64-bit hash, giving an index from 0 to 1048575; the
			// seed has the same value as HashSeed.
			return (int)(Hash.ComputeHash(s, 10230103L) & 0xFFFFF);
		}

		/// <summary>Load annotated training data from a file.
		/// Each line holds one word with its syllables separated by interpuncts ("·").
		/// </summary>
		/// <param name="file"></param>
		/// <returns></returns>
		public static IEnumerable<Tuple<string, bool[]>> GetData(string file)
		{
			// Reads lazily, so each enumeration, and thus each training epoch, re-reads the file.
			// For "syl·la·ble" the text is "syllable" with flags true at indices 2 and 4. A
			// leading '·' is dropped and repeated ones set a single flag.
			foreach (string x in File.ReadLines(file))
			{
				StringBuilder sb = new StringBuilder();
				List<bool> l = new List<bool>();
			    for(var i = 0; i < x.Length; i++)
			    {
			        if (x[i]=='·') // syllable boundary after the previous character
			        {
			            if (l.Count > 0)
			                l[l.Count - 1] = true;
			        }
			        else
			        {
		                sb.Append(x[i]);
			            l.Add(false);
			        }
			    }
				 yield return new Tuple<string, bool[]>(sb.ToString(), l.ToArray());
			}
		}
		/// <summary>
		/// Reads a tab-separated format with one entry per line: column 0 is appended, and column 2
		/// equal to "True" sets that entry's flag. A word is yielded only when a blank line follows
		/// it, and the shared builders are cleared after each yield.
		/// </summary>
		public static IEnumerable<Tuple<string, bool[]>> GetDataOld(string file)
		{
			StringBuilder sb = new StringBuilder();
			List<bool> l = new List<bool>();
			foreach (string x in File.ReadLines(file))
			{
				if (String.IsNullOrWhiteSpace (x)) {
					yield return new Tuple<string, bool[]> (sb.ToString(), l.ToArray());
					sb.Clear ();
					l.Clear ();
				} else {
					var toks = x.Split (new char[] { '\t' });
					sb.Append (toks [0]);
					l.Add (toks [2] == "True");
				}
			}
		}

		/// <summary>
		/// Inverse of GetData: each flagged character is followed by '·'. Item2 must be at least as
		/// long as Item1.
		/// </summary>
		public static string ToDottedWord(Tuple<string, bool[]> t) 
		{
			StringBuilder sb = new StringBuilder ();
			for (var i = 0; i < t.Item1.Length; i++) {
				sb.Append (t.Item1 [i]);
				if (t.Item2 [i])
					sb.Append ('·');
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Starts from all-zero weights and runs every epoch on the same array, which
		/// PerceptronTrainEpoch updates in place and returns.
		/// </summary>
		public static double[] PerceptronTrain(IEnumerable<Tuple<string, bool[]>> data, int dim, Func<string, int> dimMap, int epochs, string modelfile) 
		{
			double[] weights = new double[dim];
			for (var i = 0; i < epochs; i++) {
				weights = PerceptronTrainEpoch (data, 0.1, weights, dimMap, i+1, modelfile);
			}
			
			return weights;
		}

		public static double[] PerceptronTrainEpoch(IEnumerable<Tuple<string, bool[]>> data, double updateStrength, double[] weights, Func<string, int> dimmap, int currentEpoch, string modelfile)
		{
			// Both consumers point at the same weights array, so updates made for one word change
			// the scores used for the next.
			var dpc = new DotProdConsumer { DimMap = dimmap, Value = 0, Weights = weights };
			var duc = new UpdateConsumer { DimMap = dimmap, Strength = updateStrength, Weights = weights };
			int correctnum = 0, count1 = 0, correctpos = 0, count2 = 0, printIncorrect = 0;
			var bestfile = String.Format("{0}.{1}", modelfile, currentEpoch);
			var tmpfile = bestfile + ".temp";
			foreach(var t in data)
			{
				// Every 1000 words this prints correct words / words and correct positions /
				// characters, and resets printIncorrect so at most two mistakes print per block.
				// Every 50000 words it saves a temp snapshot.
				if (++count1 % 1000 == 0) {
					printIncorrect = 0;
					Console.WriteLine ("{0} / {1} = {2:p}   {3} / {4} = {5:p}", correctnum, count1, 1.0 * correctnum / count1, correctpos, count2, 1.0 * correctpos / count2);
					if (count1 % 50000 == 0)
						SaveWeights (tmpfile, weights);
				}
				count2 += t.Item1.Length;

				var c = BeamSearch (t.Item1, dpc);
				// Matches and PositionalMatches skip the end node, whose Pos equals the length.
				if (c.Matches (t.Item2)) {
					++correctnum;
					correctpos += t.Item2.Length;
				} else {
					correctpos += c.PositionalMatches(t.Item2);

					// Perceptron update: subtract the predicted path's features, then add the gold
					// path's, so features shared by both paths cancel out.
					duc.Strength = -updateStrength;
					c.GenAllFeatures (duc);
					Candidate cgold = null;
					// The gold path is rebuilt with the same Extend steps as the search and closed
					// with an end node, so its features line up with the prediction's node for
					// node; its scores are not used.
					for (var i = 0; i < t.Item2.Length; i++) {
						cgold = Extend (t.Item1, cgold, t.Item2[i], dpc);
					}						
					cgold = Extend (t.Item1, cgold, false, dpc);
					// Prints the gold syllabification, then the predicted one.
					if (++printIncorrect <= 2) {
						Console.WriteLine (SyllablesFromCandidate (t.Item1, cgold));
						Console.WriteLine (SyllablesFromCandidate (t.Item1, c));
					}
					duc.Strength = updateStrength;
					cgold.GenAllFeatures (duc);
				}
			}
            // With no data count1 is zero, and the double divisions print NaN instead of throwing.
            Console.Out.Write("{0} / {1} = {2:p}   {3} / {4} = {5:p}\r", correctnum, count1, 1.0 * correctnum / count1, correctpos, count2, 1.0 * correctpos / count2);
			Console.Out.WriteLine ();
			// Saves this epoch's weights to modelfile.N, then removes the temp snapshot.
			SaveWeights (bestfile, weights);
			if (File.Exists (tmpfile))
				File.Delete (tmpfile);
			return weights;
		}
        /// <summary>
        /// Receives feature names as a Candidate generates them, so one feature stream can either
        /// score or update weights.
        /// </summary>
        public interface IFeatureConsumer
        {
            void AddFeature(string name);
        }
		/// <summary>
		/// Sums the weights of the features it receives. Value must be reset before each node,
		/// which Extend does.
		/// </summary>
		public class DotProdConsumer : IFeatureConsumer
		{
			public Func<string, int> DimMap;
			public double[] Weights;
			public double Value;

			public void AddFeature(string name) {
				Value += Weights [DimMap (name)];
			}
		}

		/// <summary>
		/// Adds Strength to each received feature's weight; a feature emitted twice moves twice.
		/// </summary>
		public class UpdateConsumer : IFeatureConsumer
		{
			public Func<string, int> DimMap;
			public double[] Weights;
			public double Strength;

			public void AddFeature(string name) {
				Weights[DimMap(name)] += Strength;
			}
		}

		/// <summary>
		/// Labels the word left to right. It starts from two nodes at position 0, then each step
		/// extends every survivor both ways and keeps the beamWidth best, so a step holds at most 2
		/// * beamWidth candidates. The loop runs through i == input.Length, so every survivor ends
		/// on an end node; for "ab", steps 1 and 2 add nodes for 'b' and for the end.
		/// </summary>
		static internal Candidate BeamSearch(string input, DotProdConsumer dpc, int beamWidth = 10) 
		{
			var beam = new List<Candidate> ();
			var newbeam = new List<Candidate> ();
			beam.Add (Extend (input, null, true, dpc));
			beam.Add (Extend (input, null, false, dpc));

			for (int i = 1; i <= input.Length; i++) {
				foreach (var c in beam) {
					newbeam.Add (Extend (input, c, true, dpc));
					newbeam.Add (Extend (input, c, false, dpc));
				}
				// Sorts by descending Score through CompareTo; the order among equal scores is
				// unspecified.
				newbeam.Sort ();
				if (newbeam.Count > beamWidth)
					newbeam.RemoveRange (beamWidth, newbeam.Count - beamWidth);
				// Swapping reuses both lists. Clearing the old beam leaves its candidates alive,
				// since the new ones reference them through Prefix.
				var tmp = beam;
				beam = newbeam;
				newbeam = tmp;
				newbeam.Clear ();
			}

			// For empty input the loop never runs, and the first, unsorted starting node is
			// returned.
			return beam [0];
		}

		/// <summary>
		/// Makes the node after c, or the first node when c is null. Its score is c's score plus
		/// the weights of the features this node alone emits, so Score equals the weight sum of
		/// GenAllFeatures as measured when each node was made. Prefixes are shared between nodes.
		/// </summary>
		static internal Candidate Extend(string input, Candidate c, bool split, DotProdConsumer dpc) 
		{
			var nt = new Candidate { Input = input };
			nt.Pos = c != null ? (c.Pos + 1) : 0;
			nt.Prefix = c;
			nt.Split = split;
			nt.Score = c != null ? c.Score : 0;
			dpc.Value = 0;
			nt.GenFeatures (dpc);
			nt.Score += dpc.Value;
			return nt;
		}

		#region Hash
		internal class Hash
		{
		    private static void Mix64(ref ulong a, ref ulong b, ref ulong c)
		    {
		        a -= b; a -= c; a ^= (c >> 43);
		        b -= c; b -= a; b ^= (a << 9);
		        c -= a; c -= b; c ^= (b >> 8);
		        a -= b; a -= c; a ^= (c >> 38);
		        b -= c; b -= a; b ^= (a << 23);
		        c -= a; c -= b; c ^= (b >> 5);
		        a -= b; a -= c; a ^= (c >> 35);
		        b -= c; b -= a; b ^= (a << 49);
		        c -= a; c -= b; c ^= (b >> 11);
		        a -= b; a -= c; a ^= (c >> 12);
		        b -= c; b -= a; b ^= (a << 18);
		        c -= a; c -= b; c ^= (b >> 22);
		    }

		    public static ulong ComputeHash(string str, ulong seed)
		    {
				// Strings are hashed as UTF-8 bytes, so '·' and accented letters contribute
				// multibyte sequences.
				return ComputeHash (Encoding.UTF8.GetBytes (str), seed);
		    }

		    // returns a 64-bit hash of the bytes
		    public static ulong ComputeHash(byte[] bytes, ulong seed)
		    {
		        // Whole 24-byte blocks are read as three little-endian 64-bit words, added into a,
		        // b and c, and mixed; the remaining 0 to 23 bytes are handled after the loop.
		        ulong length = (ulong)bytes.Length;

		        ulong a, b, c;
		        a = b = seed;
		        c = 0x9E3779B97F4A7C13L; // the golden ratio; an arbitrary value

		        int k = 0;
		        while (length >= 24)
		        {
		            a += (ulong)bytes[k + 0] + ((ulong)bytes[k + 1] << 8) + ((ulong)bytes[k + 2] << 16) + ((ulong)bytes[k + 3] << 24) + ((ulong)bytes[k + 4] << 32) + ((ulong)bytes[k + 5] << 40) + ((ulong)bytes[k + 6] << 48) + ((ulong)bytes[k + 7] << 56);
		            b += (ulong)bytes[k + 8] + ((ulong)bytes[k + 9] << 8) + ((ulong)bytes[k + 10] << 16) + ((ulong)bytes[k + 11] << 24) + ((ulong)bytes[k + 12] << 32) + ((ulong)bytes[k + 13] << 40) + ((ulong)bytes[k + 14] << 48) + ((ulong)bytes[k + 15] << 56);
		            c += (ulong)bytes[k + 16] + ((ulong)bytes[k + 17] << 8) + ((ulong)bytes[k + 18] << 16) + ((ulong)bytes[k + 19] << 24) + ((ulong)bytes[k + 20] << 32) + ((ulong)bytes[k + 21] << 40) + ((ulong)bytes[k + 22] << 48) + ((ulong)bytes[k + 23] << 56);
		            Mix64(ref a, ref b, ref c);
		            k += 24;
		            length -= 24;
		        }

		        // Tail bytes added to c start at shift 8, leaving the low byte to the total
		        // length. For a 5-byte input the loop is skipped, c gains 5, and bytes 0 to 4
		        // enter a at shifts 0 to 32 before the final mix.
		        c += (ulong)bytes.Length;
		        if (length >= 23) c += (ulong)bytes[k + 22] << 56;
		        if (length >= 22) c += (ulong)bytes[k + 21] << 48;
		        if (length >= 21) c += (ulong)bytes[k + 20] << 40;
		        if (length >= 20) c += (ulong)bytes[k + 19] << 32;
		        if (length >= 19) c += (ulong)bytes[k + 18] << 24;
		        if (length >= 18) c += (ulong)bytes[k + 17] << 16;
		        if (length >= 17) c += (ulong)bytes[k + 16] << 8;
		        if (length >= 16) b += (ulong)bytes[k + 15] << 56;
		        if (length >= 15) b += (ulong)bytes[k + 14] << 48;
		        if (length >= 14) b += (ulong)bytes[k + 13] << 40;
		        if (length >= 13) b += (ulong)bytes[k + 12] << 32;
		        if (length >= 12) b += (ulong)bytes[k + 11] << 24;
		        if (length >= 11) b += (ulong)bytes[k + 10] << 16;
		        if (length >= 10) b += (ulong)bytes[k + 9] << 8;
		        if (length >= 9) b += (ulong)bytes[k + 8];
		        if (length >= 8) a += (ulong)bytes[k + 7] << 56;
		        if (length >= 7) a += (ulong)bytes[k + 6] << 48;
		        if (length >= 6) a += (ulong)bytes[k + 5] << 40;
		        if (length >= 5) a += (ulong)bytes[k + 4] << 32;
		        if (length >= 4) a += (ulong)bytes[k + 3] << 24;
		        if (length >= 3) a += (ulong)bytes[k + 2] << 16;
		        if (length >= 2) a += (ulong)bytes[k + 1] << 8;
		        if (length >= 1) a += (ulong)bytes[k + 0];

		        Mix64(ref a, ref b, ref c);
		        return c;
		    }
		}
		#endregion
		/// <summary>
		/// A path node for one character position, linked back to the previous position through
		/// Prefix; Split marks a syllable boundary after Input[Pos].
		/// </summary>
		internal class Candidate : IComparable<Candidate>
		{
			public string Input;
			public int Pos;
			public bool Split;
			public Candidate Prefix;
			public double Score;
			/// <summary>
			/// Counts positions whose Split equals the gold flag by recursing to position 0, so
			/// recursion depth equals the word length.
			/// </summary>
			public int PositionalMatches(bool[] gold, int count = 0) {
				if (Pos < gold.Length && gold [Pos] == Split)
					count++;
				if (Prefix != null)
					return Prefix.PositionalMatches (gold, count);
				return count;
			}
			public bool Matches(bool[] gold) {
				if (Pos < gold.Length && gold [Pos] != Split)
					return false;
				if (Prefix != null)
					return Prefix.Matches (gold);
				return true;
			}
			/// <summary>
			/// Emits the features of this node and every prefix, the full set whose weights make up
			/// Score.
			/// </summary>
			public void GenAllFeatures(IFeatureConsumer ifc) {
				GenFeatures (ifc);
				if (Prefix != null)
					Prefix.GenAllFeatures (ifc);
			}

			public void GenFeatures(IFeatureConsumer ifc) {
				GenFeaturesHelp (ifc);
			}

			/// <summary>
			/// Builds two strings reading backward from this node: letters in sb and
			/// consonant/vowel classes in csb. A feature is emitted each time the walk passes an
			/// earlier boundary, and once more with "^^^" on reaching the word start. A node with
			/// no such boundary or start in its window emits nothing and adds 0 to the score.
			/// </summary>
			protected void GenFeaturesHelp(IFeatureConsumer ifc) {
				StringBuilder sb = new StringBuilder();
				StringBuilder csb = new StringBuilder();
				// The end node uses "$$$" in place of a character, so features can capture what
				// precedes the word end.
				if (Pos >= Input.Length) {
					sb.Append ("$$$");
					csb.Append ("$$$");
				} else {
					if (Split)
						sb.Append ('·');
					sb.Append (Input [Pos]);
					if (Split)
						csb.Append ('·');
					csb.Append (CV (Input [Pos]));
				}

				// For "abc" at 'c' with a split only at 'b', sb starts as "c". Passing 'b' emits
				// "c·" and "CV#C·"; then appending b and a and reaching the start emits "c·ba^^^"
				// and "CV#C·CA^^^".
				var p = Prefix;
				while (p != null) {
					if (p.Split) {
						sb.Append ('·');
						ifc.AddFeature (sb.ToString ());
						csb.Append ('·');
						ifc.AddFeature ("CV#" + csb.ToString ());
					}

					// stop once the context spans more than 8 characters
					if (Pos - p.Pos > 8)
						break;

					// A boundary at a prefix 9 back is still emitted before the break, but its
					// character is not appended. The "^^^" feature therefore appears only when Pos
					// is at most 8.
					sb.Append (Input [p.Pos]);
					csb.Append (CV (Input [p.Pos]));
					p = p.Prefix;
					if (p == null) {
						sb.Append ("^^^");
						ifc.AddFeature (sb.ToString ());
						csb.Append ("^^^");
						ifc.AddFeature ("CV#" + csb.ToString ());
					}
				}
			}

			/// <summary>
			/// Accents are stripped first, so 'é' becomes 'e' and then 'A'; digits and punctuation
			/// give '?'.
			/// </summary>
			static public char CV(char c) {
				c = RemoveAccent(c);
				switch (c) {
				    case 'A':
				    case 'E':
				    case 'I':
				    case 'O':
				    case 'U':
				    case 'a':
				    case 'e':
				    case 'i':
				    case 'o':
				    case 'u':
				        return 'A';
				    case 'W':
				    case 'Y':
				    case 'w':
				    case 'y':
				        return 'y';
				    default:
				        if (Char.IsLetter (c))
				            return 'C';
				        else
				            return '?';
				}
			}
            static object s_accentMapLock = new object();
			static Dictionary<char, char> s_accentMap = null;


            /// <summary>
            /// On first use, builds a table over chars 1 to 32767, mapping each to the first char
            /// of its canonical decomposition where that differs; U+00E9 maps to 'e'. Chars from
            /// 32768 up are returned unchanged. The table is filled in a local and assigned only
            /// when complete.
            /// </summary>
            static public char RemoveAccent(char ch)
            {
                if (s_accentMap == null)
                    lock (s_accentMapLock) if (s_accentMap == null)
                    {
                        var map = new Dictionary<char, char>();
                        for (char c = (char)1; c < (char)32768; c++)
                        {
                            var s = c.ToString();
                            try
                            {
                                var d = s.Normalize(NormalizationForm.FormD)[0];
                                if (d != c)
                                    map[c] = d;
                            }
                            catch(Exception) {}
                        }
                        s_accentMap = map;
                    }
                char res;
                if(s_accentMap.TryGetValue(ch, out res))
                    return res;
                return ch;
            }

			/// <summary>
			/// Reversed so that List.Sort puts higher scores first: with this at 1.5 and other at
			/// 2.0, Sign(0.5) = 1 places this after other.
			/// </summary>
			public int CompareTo (Candidate other)
			{
				return Math.Sign (other.Score - this.Score); // 1, 0, -1
			}
		}
	}
}
