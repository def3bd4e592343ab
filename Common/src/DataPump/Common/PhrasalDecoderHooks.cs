using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.MT.Common.Tokenization;
using Common.MT.PhraseExtraction;
using System.Reflection;
using Common.Text;

namespace Common.MT.PhrasalDecoder
{
	[System.SerializableAttribute]
	public class PhrasalDecoderHooks {
		private string m_srcTLA;
		private string m_tgtTLA;
		public bool IsSourceAsian = false;
		public bool IsTargetAsian = false;
		public bool IsThaEnu = false;
		public bool IsTargetEnglish = true;
		public string SourceInternalName
		{
			get { return m_srcTLA; }
		}
		public string TargetInternalName
		{
			get { return m_tgtTLA; }
		}
		private bool IsAgglutinating(string TLA) {
		    return (TLA == "FIN" || TLA == "HUN" || TLA == "TRK" || 
		            TLA == "ETI" || TLA == "HEB" || TLA == "FOS" || TLA == "LVI");
		}
		private const string Delimiter = "||";
		private static readonly Dictionary<string, Regex> SwearWords = new Dictionary<string, Regex>();
		private static List<MethodInfo> s_Rules = new List<MethodInfo>();
		bool m_fInitialized = false;
		Dictionary<string, POSTYPE> m_src_xml = null;
		Dictionary<string, POSTYPE> m_tgt_xml = null;
		Regex m_srcSwear = null;
		Regex m_tgtSwear = null;
		HashSet<Unicode.Script> m_targetScript = null;
		HashSet<Unicode.Script> m_sourceScript = null;
		double m_iLenMaxRatio = 5;        // Maximum length ratio for a phrase pair
		// Collection of factoid names
		Dictionary<string, FactoidType> FactoidNames;

		public PhrasalDecoderHooks(string srcInternalName, string tgtInternalName) {
			m_srcTLA = srcInternalName;
			m_tgtTLA = tgtInternalName;
			string normalizedSrcTLA = srcInternalName.NormalizeTLA();
			string normalizedTgtTLA = tgtInternalName.NormalizeTLA();
			HashSet<string> AsianLangs = new HashSet<string>(new string[] {
				"CHS", "CHT", "ZHI", "JPN", "KOR", "ARA", "HEB", "FAR", "THA",
				"LAO", "KHM", "MYA", "HIN", "URD", "BNB", "BNG", "PAN", "GUJ",
				"KAS", "MAR", "ORI", "ASM", "SAN", "TAM", "TEL", "MAL", "MYM",
				"KDI", "KNK"});
			IsSourceAsian = AsianLangs.Contains(normalizedSrcTLA);
			IsTargetAsian = AsianLangs.Contains(normalizedTgtTLA);
			IsTargetEnglish = normalizedTgtTLA == "ENU";
			IsThaEnu = (normalizedSrcTLA == "THA" && normalizedTgtTLA == "ENU");
			m_targetScript = normalizedTgtTLA.GetAllowedScripts();
			m_sourceScript = normalizedSrcTLA.GetAllowedScripts();
			if (!SwearWords.TryGetValue(normalizedSrcTLA, out m_srcSwear))
				m_srcSwear = null;
			if (!SwearWords.TryGetValue(normalizedTgtTLA, out m_tgtSwear))
				m_tgtSwear = null;

			// Either side being agglutinating raises the word-count ratio limit from 5 to 10, so 1
			// source word against 8 target words then passes.
			if (IsAgglutinating(normalizedSrcTLA) || IsAgglutinating(normalizedTgtTLA))
				m_iLenMaxRatio = 10;
			// Build up a list of factoid names
			FactoidNames = new Dictionary<string, FactoidType>();
			foreach (FactoidType i in Enum.GetValues(typeof(FactoidType)))
			{
				if (Factoid.IsAFactoid(i))
				{
					string factName = Factoid.FClassName(i);
					FactoidNames[factName] = i;
				}
			}

		}

		/// <summary>
		/// The order of s_Rules is the order GoodEntryList applies them. GetMethod finds only
		/// public methods by exact name, so renaming or hiding a rule gives null and Invoke then
		/// throws.
		/// </summary>
		static PhrasalDecoderHooks() {
			// Swear words
			Regex swearCh = new Regex(@"(^| )(操|干|他\s?妈|他\s?娘|狗\s?娘?\s?养|狗\s?杂\s?种|狗\s?屁|猪\?头)(\s?的)?( |$)", RegexOptions.Compiled);
			Regex swearEn = new Regex(@"(^| )fuck", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			SwearWords["ENU"] = swearEn;
			SwearWords["CHS"] = swearCh;
			// Pruning rules
			s_Rules.Add(typeof(PhrasalDecoderHooks).GetMethod("IsGoodPair"));
			s_Rules.Add(typeof(PhrasalDecoderHooks).GetMethod("NonKoreanGoodEntry"));
		}
		static readonly HashSet<string> ThaQuestionMarks = new HashSet<string>(
			new string[] { 
				"ไหม",
				"ใช่ไหม",
				"หรือ",
				"หรื่อยัง",
				"หรื่อเปล่า",
				"หรื่อไม่",
				});
		static readonly HashSet<string> WhWords = new HashSet<string>(
			new string[] {
				"how",
				"what",
				"when",
				"which",
				"where",
				"why",
				"who",
				"whose",
				"whom",
				});
		static readonly HashSet<string> EnuQuestions = new HashSet<string>(
			new string[] {
				"was","were","am","are","is",
				"wasn't","weren't","aren't","isn't",
				"been",
				"did","didn't","does","doesn't",
 				"will","shall","would","won't","wouldn't","shouldn't",
 				"could","couldn't","can","can't",
 				"has","had","have","hasn't","hadn't","haven't", "may", "might", "must"
				});
		static readonly HashSet<string> EnuSimpleVerbs = new HashSet<string>(
			new string[] {
				"makes", "make", "made",
				"gets", "get", "got",
				"want", "wants", "wanted",
				"have",
				});
		/// <summary>
		/// Upper-case "i" to "I" in the sentence.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public string UpperCaseI(string s)
		{
			// Only an "i" bounded by spaces or string ends is changed, so "i," stays lowercase.
			// The input instance is returned when nothing changed.
			if (!IsTargetEnglish)
				return s;
			bool fFlag = false;
			char[] ch = new char[s.Length];
			for (int i = 0; i < s.Length; i++)
			{
				ch[i] = s[i];
				if (s[i] == 'i')
				{
					bool fFirst = (i == 0) || (s[i - 1] == ' ');
					if (fFirst)
					{
						bool fLast = (i == s.Length - 1) || (s[i + 1] == ' ');
						if (fLast)
						{
							fFlag = true;
							ch[i] = 'I';
						}
					}
				}
			}
			if (fFlag)
			{
				return new string(ch);
			}
			return s;
		}
		/// <summary>
		/// Add a punctuation to a Thai sentence
		/// </summary>
		/// <param name="sourceSent"></param>
		/// <param name="targetSent"></param>
		/// <returns></returns>
		public string ThaSentEndPunctuation(string sourceSent, string targetSent)
		{
			if (!IsThaEnu || string.IsNullOrEmpty(targetSent) || string.IsNullOrEmpty(sourceSent))
				return "";
			char end = targetSent[targetSent.Length - 1];
			if (char.IsPunctuation(end))
				return "";
			// Source particles take precedence, so a matching ending yields "?" whatever the
			// English says.
			foreach (string mark in ThaQuestionMarks)
			{
				if (sourceSent.EndsWith(mark))
				{
					return "?";
				}
			}
			if (sourceSent.EndsWith("ซิ"))
			{
				return "!";
			}
			string[] words = targetSent.TokenizeToArray();
			// Returns at the first deciding word. "where is it" gives "?", "it is here" gives "."
			// at "is", and any target of 10 or more words gives "." once its first word decides
			// nothing.
			for (int i = 0; i < words.Length; i++)
			{
				string word = words[i];
				if (i == 0 && words.Length >= 3 && WhWords.Contains(word))
				{
					if (EnuQuestions.Contains(words[1]) // "What is your shoe size?"
							|| (words[1] == "do") || words[1] == "don't")
					{
						return "?";
					}
				}
				if (EnuQuestions.Contains(word))
				{
					if (i != 0)
						return ".";
					return "?";
				}
				if (i > 0)
				{
					if (word == "do" || word == "don't")
						return ".";
				}
				if (EnuSimpleVerbs.Contains(word))
				{
					return ".";
				}
				if (words.Length >= 10)
				{
					return ".";
				}
			}
			return "";
		}
		/// <summary>
		/// Runs at most once. An empty path leaves both dictionaries null, which turns off tagging
		/// in InsertTags and the POS rules in IsThrowAway.
		/// </summary>
		public void Init(string configFile)
		{
			if (string.IsNullOrEmpty(configFile))
				return;
			if (m_fInitialized)
				return;
			PosConfig config = PosConfig.LoadConfig(configFile);
			string target_tag_dict_file = null;
			foreach (OneLangInfo lang in config.LangItems)
			{
				// Compares the raw constructor names, not the normalized ones. The tag file path
				// is set only together with m_tgt_xml, so LoadTargetTags always has a dictionary
				// to write into.
				if (lang.Language == m_tgtTLA)
				{
					target_tag_dict_file = lang.TagFile;
					m_tgt_xml = ProcessXML1(lang);
				}
				if (lang.Language == m_srcTLA)
				{
					m_src_xml = ProcessXML1(lang);
				}
			}
			LoadTargetTags(target_tag_dict_file);
			m_fInitialized = true;
		}
		/// <summary>
		/// Add a tag to each word of a translation sentence
		/// </summary>
		/// <param name="targetWords"></param>
		/// <returns></returns>
		public string InsertTags(string[] targetWords)
		{
			if (m_tgt_xml == null || m_tgt_xml.Count == 0)
				return string.Join(" ", targetWords);
			string[] results = new string[targetWords.Length];
			for (int i = 0; i < targetWords.Length; i++)
			{
				results[i] = targetWords[i] + Delimiter + WordToPosType(m_tgt_xml, targetWords[i]);
			}
			return string.Join(" ", results);
		}
		/// <summary>
		/// Every public OneLangInfo field whose name parses as a POSTYPE holds a
		/// whitespace-separated word list. If a word appears in several fields, the last field
		/// reflected wins.
		/// </summary>
		private Dictionary<string, POSTYPE> ProcessXML1(OneLangInfo lang)
		{
			Dictionary<string, POSTYPE> hash = new Dictionary<string, POSTYPE>();
			FieldInfo[] fields = typeof(OneLangInfo).GetFields();
			foreach (FieldInfo fi in fields)
			{
				POSTYPE pos = TagToPosType(fi.Name);
				if (pos != POSTYPE.OOV)
				{
					string val = (string)fi.GetValue(lang);
					if (!string.IsNullOrWhiteSpace(val))
					{
						string[] words = WhitespaceTokenize.TokenizeToArray(val);
						foreach (string w in words)
						{
							hash[w] = pos;
						}
					}
				}
			}
			return hash;
		}
		/// <summary>
		/// Each line is "word tag||rest", and only the part before "||" is the tag. Config tags
		/// win: a conflicting line is logged and dropped. A malformed line throws, leaving
		/// m_fInitialized false.
		/// </summary>
		int LoadTargetTags(string tagdict)
		{
			if (string.IsNullOrEmpty(tagdict))
				return 0;
			using (StreamReader sr = new StreamReader(tagdict, true))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					string[] fields = WhitespaceTokenize.TokenizeToArray(line);
					if (fields.Length < 2)
					{
						throw new Exception("Buggy Tag table");
					}
					string w = fields[0];
					int index;
					if ((index = fields[1].IndexOf(Delimiter)) < 0)
						throw new Exception(string.Format("Expecting {0}", Delimiter));
					string tag1 = fields[1].Substring(0, index);
					POSTYPE pos = TagToPosType(tag1);
					if (m_tgt_xml.ContainsKey(w) && pos != m_tgt_xml[w])
						Console.WriteLine("Tag({0})={1}. ({2} discarded)", w, m_tgt_xml[w], fields[1].Substring(0, index));
					else
						m_tgt_xml[w] = pos;
				}
			}
			Console.WriteLine("{0} read.\n", tagdict);
			return m_tgt_xml.Count;
		}
		/// <summary>
		/// Only a single punctuation character counts, so "--" or "..." do not. truechar is always
		/// the input unchanged.
		/// </summary>
		private bool IsPunct(string punct, out string truechar)
		{
			truechar = punct;
			if (punct != null && punct.Length == 1 && char.IsPunctuation(punct[0]))
				return true;
			return false;
		}
		private POSTYPE WordToPosType(Dictionary<string, POSTYPE> hash, string w)
		{
			POSTYPE pos;
			if (!hash.TryGetValue(w, out pos))
			{
				string puncttruechar;
				if (IsPunct(w, out puncttruechar))
					pos = POSTYPE.PUNCT;
				else
					pos = POSTYPE.OOV;
			}
			return pos;
		}
		/// <summary>
		/// Symbol tags are not valid enum identifiers, so they are mapped before Enum.Parse.
		/// Anything that fails to parse becomes OOV.
		/// </summary>
		private POSTYPE TagToPosType(string pos)
		{
			if (pos == "$")
				return POSTYPE.DOLLAR;
			if (pos == "''")
				return POSTYPE.OQUOTE;
			if (pos == "\"")
				return POSTYPE.CQUOTE;
			if (pos == "(")
				return POSTYPE.OPAREN;
			if (pos == ")")
				return POSTYPE.CPAREN;
			if (pos == ",")
				return POSTYPE.COMMA;
			if (pos == "--")
				return POSTYPE.DASH;
			if (pos == ".")
				return POSTYPE.PERIOD;
			if (pos == ":")
				return POSTYPE.COLON;
			if (pos == "#")
				return POSTYPE.POUND;
			if (pos == "PRP$")
				return POSTYPE.PRP1;
			if (pos == "WP$")
				return POSTYPE.WP1;
			try
			{
				return (POSTYPE)Enum.Parse(typeof(POSTYPE), pos);
			}
			catch (ArgumentException)
			{
				return POSTYPE.OOV;
			}
		}
		public void GoodEntryList(List<OnePhrasePair> plist)
		{
			if (plist == null || plist.Count <= 0)
				return;
			// All rules mutate fPruned on the same list in place, and their return values are
			// discarded.
			foreach (MethodInfo kv in s_Rules)
			{
				object[] parms = new object[1];
				parms[0] = plist;
				kv.Invoke(this, parms);
			}
		}
		public bool DontTranslate(string sSent)
		{
			// HEB and RUS sources are never flagged, and an empty allowed-script set for the
			// source disables the check.
			if (m_sourceScript != null && m_srcTLA != "HEB" && m_srcTLA != "RUS"
					&& !sSent.IsThisScript(m_sourceScript, true))
				return true;
			return false;
		}
		public void IsGoodPair(List<OnePhrasePair> pList)
		{
			foreach (OnePhrasePair pair in pList)
			{
				if (!pair.fPruned)
					pair.fPruned = !IsGoodPhrasePair(pair.sSrc, pair.sTgt);
			}
		}
		public bool IsGoodPhrasePair(string srcPhrase, string tgtPhrase)
		{
			// A pair is rejected only when the target matches and the source does not. Only "ENU"
			// and "CHS" have patterns, so every other language pair skips this check.
			if (this.m_srcSwear != null && this.m_tgtSwear != null
					&& !this.m_srcSwear.IsMatch(srcPhrase) && this.m_tgtSwear.IsMatch(tgtPhrase))
			{
				// The phrase pair contains a swear word in the target sent.
				return false;
			}
			string[] srcwds = srcPhrase.TokenizeToArray();
			string[] tgtwds = tgtPhrase.TokenizeToArray();
			int lenMax = Math.Max(srcwds.Length, tgtwds.Length);
			int lenMin = Math.Min(srcwds.Length, tgtwds.Length);
			// An empty side gives lenMin 0. With one side non-empty the ratio is infinity and the
			// pair is rejected; with both sides empty it is NaN, which fails the comparison.
			// Example: 2 words against 11 gives 5.5, rejected at the default limit of 5.
			double ratio = ((double)lenMax) / lenMin;
			if (ratio > this.m_iLenMaxRatio)
				return false;
			// Padding lets " w " match whole source tokens only. A target word outside the allowed
			// scripts survives only if it appears verbatim in the source.
			string tgtPhraseEx = " " + srcPhrase + " ";
			foreach (string w in tgtwds)
			{
				// A factoid name on either side accepts the pair at once, skipping the later
				// checks. An out-of-script target word seen earlier in the loop still rejects the
				// pair first.
				if (this.FactoidNames.ContainsKey(w))
					return true;
				// Ignore the target language specified scripts: dealing with mixed sentence for Arabic
				if ((m_targetScript != null) ? !w.IsThisScript(m_targetScript, true)
						: (w.IsAnyScript() != null))
				{
					if (!tgtPhraseEx.Contains(" " + w + " "))
						return false;
				}
			}
			foreach (string w in srcwds)
			{
				if (this.FactoidNames.ContainsKey(w))
					return true;
			}
			if (DontTranslate(tgtPhraseEx))
				return false;
			if (m_srcTLA == "KOR" && m_tgtTLA == "ENU"
					&& srcPhrase.Contains("한국") && tgtPhrase.ToLowerInvariant().Contains("north")
					&& !srcPhrase.Contains("북한"))
			{
				return false;
			}
			if (m_srcTLA == "ARA" && m_tgtTLA == "ENU"
					&& tgtPhrase.ToLowerInvariant().Contains("george") && !srcPhrase.Contains("جورج"))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// This is a pruning rule. It marks doubtful phrase pairs as pruned; it does nothing for a Korean source.
		/// </summary>
		/// <param name="plist"></param>
		/// <returns></returns>
		public bool NonKoreanGoodEntry(List<OnePhrasePair> plist)
		{
			if (m_srcTLA == "KOR")
				return false;
			for (int q = 0; q < plist.Count; q++)
			{
				OnePhrasePair pair = plist[q];
				if (pair.fPruned)
					continue;
				string[] srcwds = pair.sSrc.TokenizeToArray();
				string[] tgtwds = pair.sTgt.TokenizeToArray();
				// Identical one-token pairs are always kept.
				if (srcwds.Length == 1 && tgtwds.Length == 1 && srcwds[0] == tgtwds[0])
					continue;
				if (IsThrowAway(srcwds, tgtwds))
					pair.fPruned = true;
			}
			return true;
		}
		/// <summary>
		/// Returns true to prune, and the first check that fires wins. Both arrays must be
		/// non-empty, because the first and last elements are read without checks.
		/// </summary>
		private bool IsThrowAway(string[] srcwds, string[] tgtwds)
		{
			string puncttruechar;
			string tgtpuncttruechar;
			string lastsrc = srcwds[srcwds.Length - 1];
			string lasttgt = tgtwds[tgtwds.Length - 1];
			string firstsrc = srcwds[0];
			// Just an experiement seeing if "que" somehow was deleted incorrectly.
			// Course, que doesn't exist in a ton of things where we want to use this model.
			if (firstsrc == "que" && m_tgt_xml != null)
			{
				switch (WordToPosType(this.m_tgt_xml, tgtwds[0]))
				{
					case POSTYPE.MD:
					case POSTYPE.VBD:
						return true;
				}
			}
			// Contains is a substring test on this string, so any fragment of it, such as "on" or
			// "a", also counts as a negation. The suffix tests also accept any word ending in
			// "nt".
			if (lastsrc == "no" && lastsrc != lasttgt)
			{
				string negationTable = " no not cannot non never fail lack";
				string prevtgtword = "";
				if (tgtwds.Length > 1)
					prevtgtword = tgtwds[tgtwds.Length - 2];
				if (!negationTable.Contains(lasttgt) && !lasttgt.EndsWith("n't") && !lasttgt.EndsWith("nt")
						&& (tgtwds.Length < 2
								|| (!negationTable.Contains(prevtgtword) && !prevtgtword.EndsWith("n't") && !prevtgtword.EndsWith("nt"))))
				{
					return true;
				}
			}
			if (IsPunct(srcwds[0], out puncttruechar) && !"%$&+".Contains(puncttruechar))
			{
				// First word in phrase is punctuation other than $, %, & or + - throw away if a lone mark grows into
				// a longer target phrase, or if it isn't a comma and the target phrase doesn't start with punctuation.
				if ((srcwds.Length == 1 && tgtwds.Length > 1)
						|| (puncttruechar != "," && puncttruechar != "،" && !IsPunct(tgtwds[0], out tgtpuncttruechar)))
				{
					return true;
				}
				// A comma start is thrown away unless the source commas pair up.
				if (puncttruechar == "," && srcwds.Length > 1 && !IsPunct(tgtwds[0], out tgtpuncttruechar))
				{
					// ndx starts at 1 for the leading comma, and each later source comma adds one,
					// with 2 wrapping to 0. An odd comma count prunes. For example ", a , b" ends
					// at 0 and is kept, while ", a b" ends at 1 and is pruned.
					int ndx = 1;
					for (int i = 1; i < srcwds.Length; i++)
					{
						string srcpuncttruechar;
						if (IsPunct(srcwds[i], out srcpuncttruechar) && srcpuncttruechar == puncttruechar)
						{
							ndx++;
						}
						if (ndx == 2) ndx = 0;
					}
					if (ndx > 0)
					{
						return true;
					}
				}
			}
			// Repetition of the above, but check the last part isn't punctuation.
			else if (srcwds.Length > 1 && IsPunct(srcwds[srcwds.Length - 1], out puncttruechar) &&
					!"%$&+".Contains(puncttruechar)
					&& puncttruechar != "\\0x0022"
					&& !IsPunct(tgtwds[tgtwds.Length - 1], out tgtpuncttruechar)
					&& !lasttgt.EndsWith(puncttruechar))
			{
				return true;
			}
			if (srcwds.Length > tgtwds.Length)
			{
				// If we lose all the punctuation + connector words, that's cool, remove 'em.
				// Lose all connector and articles (as defined int he XML file).
				// The m_src_xml here is initilaized when we process XML for the source pos tagger tag file, and vise versa
				int i = 0;
				int ndx = 0;
				int punctsize = 0;
				// punctsize counts the source words not tagged PUNCT, DT or IN. Without a source
				// dictionary it stays 0, so this block never prunes. For example, source "the cat
				// of the house" against target "cat" gives punctsize 2 > 1, and all target words
				// are found, so the pair is pruned.
				if (m_src_xml != null)
				{
					POSTYPE pos1 = POSTYPE.UNSET;
					punctsize = srcwds.Length;
					foreach (string w in srcwds)
					{
						if (m_src_xml.TryGetValue(w, out pos1))
						{
							if (pos1 == POSTYPE.PUNCT || pos1 == POSTYPE.DT || pos1 == POSTYPE.IN)
							{
								punctsize--;
							}
						}
					}
				}
				// Determine how many of the phrase words are in the punctuation
				if (punctsize > tgtwds.Length)
				{
					// Each target word raises i at most once, when it occurs anywhere in the
					// source. So i counts the target words found in the source, not an ordered
					// match.
					foreach (string t in tgtwds)
					{
						foreach (string w in srcwds)
						{
							if (ndx == i && w == t)
							{
								i++;
							}
						}
						ndx = i;
					}
				}
				if (i == tgtwds.Length && punctsize > tgtwds.Length)
				{
					return true;
				}
			}
			// If the query has shrunk to nothing, don't use it.
			if (tgtwds.Length > srcwds.Length)
			{
				int i = 0;
				int ndx = 0;
				// Mirror of the block above: prune when a longer target contains every source
				// word, e.g. source "cat" against target "the cat".
				foreach (string w in srcwds)
				{
					foreach (string t in tgtwds)
					{
						if (ndx == i && w == t)
						{
							i++;
						}
					}
					ndx = i;
				}
				if (i == srcwds.Length)
				{
					return true;
				}
			}
			// OK - here we look through the XML entries for our pos taggers. If they exist, we use the new heuristics, otherwise fall back on the traditional ones.
			if (m_src_xml != null && m_tgt_xml != null)
			{
				POSTYPE pos = POSTYPE.UNSET;
				POSTYPE pos1 = POSTYPE.UNSET;
				int oovNotFound = 0;
				int tgtscr = 0;
				int prepronflag = 0;
				// tgtscr is set by any target word tagged other than PERSPRON, or by any untagged
				// word that is not punctuation. tgtscr 0 with prepronflag 1 means the target holds
				// only pronouns and punctuation.
				foreach (string t in tgtwds)
				{
					pos = POSTYPE.UNSET;
					if (m_tgt_xml.TryGetValue(t, out pos))
					{
						if (pos == POSTYPE.PERSPRON)
						{
							prepronflag = 1;
						}
						else
						{
							tgtscr = 1;
						}
					}
					else
					{
						if (!IsPunct(t, out puncttruechar))
							tgtscr = 1;
					}
				}
				// If we just end up with pronouns in the phrasepair, we're ready to remove them UNLESS they appear in the source phrase.
				if (tgtscr == 0 && prepronflag == 1)
				{
					int reversepronflag = 0;
					// A pronoun-only target is pruned only when the source has a word that is not
					// punctuation and not in the source dictionary.
					foreach (string w in srcwds)
					{
						pos1 = POSTYPE.UNSET;
						if (reversepronflag == 0 && !IsPunct(w, out puncttruechar) && !m_src_xml.ContainsKey(w))
						{
							reversepronflag = 1;
						}
					}
					if (reversepronflag == 1)
						return true;
				}
				// Unless the phrase starts with a quote and a connector, a source connector needs a target counterpart.
				if (srcwds.Length > 1 && m_src_xml.TryGetValue(srcwds[0], out pos1) && pos1 == POSTYPE.PUNCT &&
					m_src_xml.TryGetValue(srcwds[1], out pos1) && pos1 == POSTYPE.CC)
				{
					// It's a punctuation split.
				}
				else
				{
					// Every CC-tagged source word needs a target word that is identical or tagged
					// CC. After the first match sets oovNotFound, later source connectors are not
					// checked.
					foreach (string w in srcwds)
					{
						if (oovNotFound == 0 && m_src_xml.TryGetValue(w, out pos1) && pos1 == POSTYPE.CC)
						{
							foreach (string t in tgtwds)
							{
								if (oovNotFound == 0)
								{
									if ((w == t) || (m_tgt_xml.TryGetValue(t, out pos) && pos == POSTYPE.CC))
									{
										oovNotFound = 1;
									}
								}
							}
							if (oovNotFound == 0)
								return true;
						}
					}
				}
				// If the target phrase is a determiner, check the source phrase.
				if (tgtwds.Length == 1 && (true == this.m_tgt_xml.TryGetValue(tgtwds[0], out pos)))
				{
					if (pos == POSTYPE.DT)
					{
						// See if the source phrase contains WP
						foreach (string w in srcwds)
						{
							if (this.m_src_xml.TryGetValue(w, out pos1) && pos1 == POSTYPE.WP)
							{
								return true;
							}
						}
					}
					if (pos == POSTYPE.DT || pos == POSTYPE.PRONDET)
					{
						// here we check to see whether the source phrase has determiners also.
						foreach (string w in srcwds)
						{
							if (!m_src_xml.ContainsKey(w))
							{
								return true;
							}
						}
					}	// pos == POSTYPE.DT
				}	// If the target phrase is a determiner
			}	// if (m_src_xml != null)
			return false;
		}
	}
};
