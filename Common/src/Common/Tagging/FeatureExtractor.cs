/*
 * Turns one token position in a sentence into a list of string features of the form name|value,
 * and public fields switch each family of features on or off. Save writes the same public instance
 * fields, found through reflection, and the TextReader constructor reads them back the same way,
 * so a new public field joins the saved block with no extra code. GetFeatures is the main entry
 * point. It always emits the current word, then adds word, affix, character, reduplication,
 * position, length and neighbouring-tag features, calling Signature and POSPrefixesAndAffixes for
 * shape and tag-taxonomy features. The number helpers in the Utility region feed Signature, which
 * gives numeric tokens their own classes before any character-shape analysis.
 */
namespace Common.Tagging
{
    using System;
    using System.Reflection;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;
    using Common.Utils;

    [Serializable]
    public class FeatureExtractor
    {
        /// <summary>
        /// Writes a block that opens with BEGIN_FEATURES and closes with END_FEATURES, with one
        /// tab-indented "Name = Value" line per public instance field; the TextReader constructor
        /// reads exactly this layout, and bools print as True or False, which bool.Parse accepts.
        /// </summary>
        public void Save(TextWriter tw)
        {
            tw.WriteLine("BEGIN_FEATURES");
            foreach (FieldInfo fi in typeof(FeatureExtractor).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField))
            {
                tw.WriteLine("\t{0} = {1}", fi.Name, fi.GetValue(this));
            }
            tw.WriteLine("END_FEATURES");
        }

        public bool AdjacentWords = false;
        public bool NextAdjacentWords = false;
        public bool AdjacentPairs = false;
        public bool PrefixSuffix = false;
        public int PrefixSuffixLength = 4;  // prefixes and suffixes up to this length are extracted
        public bool BagOfWords = false;
        public bool LowerCaseWord = false;
        public bool PositionalFeatures = false;
        public bool CaseSig = false;
        public bool AdjacentCaseSig = false;
        public bool NextAdjacentCaseSig = false;
        public bool TokLength = false;
        /// <summary>
        /// Number of tags left and right of iTagMiddle that GetFeatures emits as t-i and t+i
        /// features; rgsLocalTags must hold that many entries on each side.
        /// </summary>
        public int LeftTagContext = 0;
        public int RightTagContext = 0;
        public bool BagOfChars = false;
        public bool Reduplication = false;
        public bool POSTaxonomy = false;

        /// <summary>
        /// Rebuilds the switches from a block written by Save; fields not named in the block keep
        /// their initializer values.
        /// </summary>
        public FeatureExtractor(TextReader tr)
        {
            // Captures name and value from a line such as a tab followed by AdjacentWords = True;
            // the \w+ value group accepts True, False and unsigned integers.
            Regex re = new Regex(@"^\t(\w+)\s*=\s*(\w+)\s*$");

            // The first line must be exactly BEGIN_FEATURES, otherwise nothing is parsed.
            if ("BEGIN_FEATURES" != tr.ReadLine()) { throw new Exception("Expected BEGIN_FEATURES!"); }

            string sLine;
            while ((sLine = tr.ReadLine()) != null)
            {
                // The first line not starting with a tab ends the field list and stays in sLine
                // for the END_FEATURES check below.
                if ('\t' != sLine[0]) { break; }

                Match m = re.Match(sLine);
                // A malformed field line is logged and skipped rather than failing the whole load.
                if (!m.Success) { Logger.WriteLine("WARNING: ignoring unparsable line {0}", sLine); continue; }
                string sFieldName = m.Groups[1].Value;
                string sFieldValue = m.Groups[2].Value;
                try
                {
                    bool bFound = false;
                    // The name is compared against every public instance field; an unknown name,
                    // or a value ParseValue rejects, is logged and skipped, so one bad line leaves
                    // the other switches loaded.
                    foreach (FieldInfo fi in typeof(FeatureExtractor).GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField))
                    {
                        if (fi.Name == sFieldName)
                        {
                            bFound = true;
                            fi.SetValue(this, ParseValue(sFieldValue, fi.FieldType));
                        }
                    }
                    if (!bFound)
                    {
                        Logger.WriteLine("WARNING: couldn't find feature switch named {0}", sFieldName);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR: couldn't assign value {0} to variable {1}: {2}", sFieldValue, sFieldName, e.Message);
                    continue;
                }
            }

            // Reached either at the line that broke the loop or at end of input; at end of input
            // sLine is null, so this check also throws.
            if ("END_FEATURES" != sLine)
            {
                throw new Exception("Expected END_FEATURES!");
            }
        }

        /// <summary>
        /// Converts a saved value's text to the field's type; only bool and int are handled, and
        /// any other type throws, which the constructor's catch turns into a logged error.
        /// </summary>
        private object ParseValue(string strVal, Type t)
        {
            if (t == typeof(bool) || t == typeof(bool))
            {
                return bool.Parse(strVal);
            }
            else if (t == typeof(int) || t == typeof(int))
            {
                return int.Parse(strVal);
            }

            throw new Exception("ERROR: don't know how to handle fields of type " + t);
        }

        #region Utility

        /// <summary>
        /// Linear scan for ch; an empty str gives false.
        /// </summary>
        public bool CharIsInString(string str, char ch)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == ch) { return true; }
            }
            return false;
        }

        /// <summary>
        /// True only when ch appears in the three constant strings joined here; Char.IsDigit is not
        /// consulted, so Signature adds Char.IsNumber for digits not in this list.
        /// </summary>
        public bool IsDigitMultiLang(char ch)
        {
            const string sDigitsUnicode = "0123456789０１２３４５６７８９٠١٢٣٤٥٦٧٨٩۰۱۲۳۴۵۶۷۸۹"; 
            const string sDigitsZH_CN = "零一二两三四五六七八九十百千万亿兆壹贰叁肆伍陆柒捌玖拾佰仟";
            const string sDigitsZH_TW = "○〇◯";
            return CharIsInString(sDigitsUnicode + sDigitsZH_CN + sDigitsZH_TW, ch);
        }

        /// <summary>
        /// Gives a one-letter class to a number-like token, chosen by its last, then first,
        /// character: 2008年 passes LooksLikeNumber because 年 is a number piece, and its ending
        /// picks Y; a plain 42 gives N; any non-number gives the empty string, which Signature
        /// reads as not a number.
        /// </summary>
        public string NormalizeNumber(string str)
        {
            if (LooksLikeNumber(str)) 
            {
                if (str.EndsWith("年")) { return "Y"; }
                else if (str.EndsWith("月")) { return "M"; }
                else if (str.EndsWith("日")) { return "D"; }
                else if (str.StartsWith("第")) { return "O"; }
                else { return "N"; }
            }
            return string.Empty;
        }

        /// <summary>
        /// Characters a number may contain besides digits: separators and the suffix and quantity
        /// characters that LooksLikeNumber and NormalizeNumber allow.
        /// </summary>
        public bool IsNonDigitNumberPiece(char ch)
        {
            const string sNonDigitNumberPieces = ".,،点余多年月日分之半几．";
            return CharIsInString(sNonDigitNumberPieces, ch);
        }

        /// <summary>
        /// Every character must be a digit or a number piece, and at least one must be a digit: 3.5
        /// passes, while "..." and the empty string fail, and 3a fails at the a.
        /// </summary>
        public bool LooksLikeNumber(string strString)
        {
            bool bContainsDigits = false;

            for (int i = 0; i < strString.Length; i++)
            {
                if (IsDigitMultiLang(strString[i]))
                {
                    bContainsDigits = true;
                }
                else if (!IsNonDigitNumberPiece(strString[i]))
                {
                    return false;
                }
            }

            return bContainsDigits;
        }
        #endregion

        /// <summary>
        /// Builds the feature list for position iPos of ts; rgsLocalTags is read only by the
        /// tag-context loops, at offsets from its centre slot iTagMiddle.
        /// </summary>
        public List<string> GetFeatures(TokenSequence ts, int iPos, string[] rgsLocalTags, int iTagMiddle)
        {
            List<string> ls_str_features = new List<string>();
            // The current word is always emitted, whatever the switches; the name before the bar
            // keeps the same word at different offsets as distinct features.
            ls_str_features.Add("w+0|" + ts[iPos]);

            if (LowerCaseWord)
            {
                ls_str_features.Add("w0low|" + ts[iPos].ToLower());
            }

            if (AdjacentWords)
            {
                ls_str_features.Add("w-1|" + ts[iPos - 1]);
                ls_str_features.Add("w+1|" + ts[iPos + 1]);
            }
            if (NextAdjacentWords)
            {
                ls_str_features.Add("w-2|" + ts[iPos - 2]);
                ls_str_features.Add("w+2|" + ts[iPos + 2]);
            }

            if (AdjacentPairs)
            {
                ls_str_features.Add("w-1,+0|" + ts[iPos - 1] + ts[iPos]);
                ls_str_features.Add("w+0,+1|" + ts[iPos] + ts[iPos + 1]);
            }

            if (PrefixSuffix)
            {
                // For each word from two before to two after, emits prefixes and suffixes of
                // lengths 1 to PrefixSuffixLength. The bound iLen + 1, with k clamped to iLen,
                // emits the whole word once more under the next length: for ab with length 4, j
                // runs 1 to 3, and pre3 and suf3 are both ab. An empty word yields one empty pre1
                // and suf1.
                for (int i = -2; i <= 2; i++)
                {
                    string sWord = ts[iPos + i];
                    int iLen = sWord.Length;

                    int iMaxAffixLength = PrefixSuffixLength;

                    for (int j = 1; j <= Math.Min(iMaxAffixLength, iLen + 1); j++)
                    {
                        int k = Math.Min(j, iLen);
                        string sPrefix = sWord.Substring(0, k);
                        string sSuffix = sWord.Substring(iLen - k);
                        ls_str_features.Add("pre" + j + "-w" + i + "|" + sPrefix);
                        ls_str_features.Add("suf" + j + "-w" + i + "|" + sSuffix);
                    }
                }
            }

            if (CaseSig)
            {
                ls_str_features.AddRange(
                    Signature(ts[iPos], "sig+0|")
                    );
            }

            // One w0ch feature per character of the current word; repeated characters give
            // duplicate entries.
            if (BagOfChars)
            {
                for (int j = 0; j < ts[iPos].Length; j++)
                {
                    ls_str_features.Add("w0ch|" + ts[iPos].Substring(j, 1));
                }
            }

            // Flags patterns of repeated characters in words of two to four characters, with
            // w0Redup|1 plus the pattern name. For length 3 the inequalities exclude aaa. For
            // length 4 an equal first and third character wins first: abab gives ABAB, abac gives
            // ABAC and aaaa gives ABAB; AABB is tried only when the first and third differ.
            if (Reduplication)
            {
                int iLen = ts[iPos].Length;

                if (iLen == 2)
                {
                    if (ts[iPos][0] == ts[iPos][1])
                    {
                        ls_str_features.Add("w0Redup|1");
                        ls_str_features.Add("weRedup|AA");
                    }
                }
                else if (iLen == 3)
                {
                    if (ts[iPos][0] == ts[iPos][1] && ts[iPos][1] != ts[iPos][2])
                    {
                        ls_str_features.Add("w0Redup|1");
                        ls_str_features.Add("weRedup|AAB");
                    }
                    else if (ts[iPos][1] == ts[iPos][2] && ts[iPos][0] != ts[iPos][1])
                    {
                        ls_str_features.Add("w0Redup|1");
                        ls_str_features.Add("weRedup|ABB");
                    }
                }
                else if (iLen == 4)
                {
                    if (ts[iPos][0] == ts[iPos][2])
                    {
                        if (ts[iPos][1] == ts[iPos][3])
                        {
                            ls_str_features.Add("w0Redup|1");
                            ls_str_features.Add("weRedup|ABAB");
                        }
                        else
                        {
                            ls_str_features.Add("w0Redup|1");
                            ls_str_features.Add("weRedup|ABAC");
                        }
                    }
                    else if (ts[iPos][0] == ts[iPos][1] && ts[iPos][2] == ts[iPos][3])
                    {
                        ls_str_features.Add("w0Redup|1");
                        ls_str_features.Add("weRedup|AABB");
                    }
                }
            }

            if (BagOfWords)
            {
                // Adds every token of the sentence, so these features are identical for every
                // position in it.
                for (int i = 0; i < ts.Count; i++)
                {
                    ls_str_features.Add("bag|" + ts[i]);
                }

                // Near features take words three to five positions away on each side, checked
                // against both sentence ends; offsets one and two are left to the adjacent-word
                // switches.
                for (int i = 3; i < 6; i++)
                {
                    if (i + iPos < ts.Count)
                    {
                        ls_str_features.Add("near|" + ts[i + iPos]);
                    }
                    if (iPos - i >= 0)
                    {
                        ls_str_features.Add("near|" + ts[iPos - i]);
                    }
                }
            }

            // The checks run in order and the first match wins: in a three-token sentence position
            // 1 is SECOND, not PENULT. Past the edge slots, positions below Count / 2 are EARLY
            // and the rest LATE; with 10 tokens, 4 is EARLY and 5 is LATE.
            if (PositionalFeatures)
            {
                if (iPos == 0)
                {
                    ls_str_features.Add("FIRST");
                }
                else if (iPos == 1)
                {
                    ls_str_features.Add("SECOND");
                }
                else if (iPos == ts.Count - 2)
                {
                    ls_str_features.Add("PENULT");
                }
                else if (iPos == ts.Count - 1)
                {
                    ls_str_features.Add("FINAL");
                }
                else if (iPos < ts.Count / 2)
                {
                    ls_str_features.Add("EARLY");
                }
                else if (iPos >= ts.Count / 2)
                {
                    ls_str_features.Add("LATE");
                }
            }

            if (AdjacentCaseSig)
            {
                ls_str_features.AddRange(Signature(ts[iPos - 1], "sig-1|"));
                ls_str_features.AddRange(Signature(ts[iPos + 1], "sig+1|"));
            }
            if (NextAdjacentCaseSig)
            {
                ls_str_features.AddRange(Signature(ts[iPos - 2], "sig-2|"));
                ls_str_features.AddRange(Signature(ts[iPos + 2], "sig+2|"));
            }

            // Neighbouring tags are taken relative to iTagMiddle; with POSTaxonomy each of them
            // also gets its prefix and suffix features, keyed by its offset.
            for (int i = 1; i <= LeftTagContext; i++)
            {
                string sPrefix = "t-" + i + "|";
                ls_str_features.Add(sPrefix + rgsLocalTags[iTagMiddle - i]);
                if (POSTaxonomy)
                {
                    ls_str_features.AddRange(POSPrefixesAndAffixes(rgsLocalTags[iTagMiddle - i], "POSTax" + sPrefix));
                }
            }
            for (int i = 1; i <= RightTagContext; i++)
            {
                string sPrefix = "t+" + i + "|";
                ls_str_features.Add(sPrefix + rgsLocalTags[iTagMiddle + i]);
                if (POSTaxonomy)
                {
                    ls_str_features.AddRange(POSPrefixesAndAffixes(rgsLocalTags[iTagMiddle + i], "POSTax" + sPrefix));
                }
            }

            // Exact length plus cumulative thresholds: a three-character word gives lenEQ|3,
            // lenGT|1 and lenGT|2, and any word longer than six gets all six lenGT features.
            if (TokLength)
            {
                int iLen = ts[iPos].Length;
                ls_str_features.Add("lenEQ|" + iLen.ToString());
                for (int i = 1; i <= 6; i++)
                {
                    if (iLen > i)
                    {
                        ls_str_features.Add("lenGT|" + i.ToString());
                    }
                }
            }

            return ls_str_features;
        }

        /// <summary>
        /// For each length i from 1 to the tag's length, emits its first i and last i characters,
        /// marked L or R with i and sPrefix; NNS with prefix P gives L1PN, R1PS, L2PNN, R2PNS,
        /// L3PNNS, R3PNNS. An empty tag adds nothing.
        /// </summary>
        public List<string> POSPrefixesAndAffixes(string sPOS, string sPrefix)
        {
            List<string> ls_str_exemplars_back = new List<string>();

            for (int i = 1; i <= sPOS.Length; i++)
            {
                ls_str_exemplars_back.Add("L" + i.ToString() + sPrefix + sPOS.Substring(0, i));
                ls_str_exemplars_back.Add("R" + i.ToString() + sPrefix + sPOS.Substring(sPOS.Length - i));
            }

            return ls_str_exemplars_back;
        }

        /// <summary>
        /// Describes the shape of sInput as features led by sPrefix; number-like tokens are handled
        /// first and stop there, with C and C plus the NormalizeNumber class.
        /// </summary>
        public List<string> Signature(string sInput, string sPrefix)
        {
	        List<string> ls_str_exemplars_back = new List<string>();

	        string sNormalizedNumber = NormalizeNumber(sInput);
	        if(string.Empty != sNormalizedNumber)
	        {
		        ls_str_exemplars_back.Add(sPrefix + "C" );
		        ls_str_exemplars_back.Add(sPrefix + "C" + sNormalizedNumber);
		        return ls_str_exemplars_back;
	        }

	        // Each character sets flags: letters by case, then period, comma, digits by
	        // Char.IsNumber or the multi-script list, and anything else as punctuation or other;
	        // bOtherNumberDigits marks such a character that is not a number piece either.
	        bool bUpper = false, bLower = false, bLetter = false, bPunct = false, bDigit = false,
                bPeriod = false, bComma = false, bOtherNumberDigits = false, bOther = false;
	        bool bOnlyLetters = true;
	        foreach(char ch in sInput)
	        {
		        if(Char.IsUpper(ch)) { bUpper = bLetter = true; }
		        else if(Char.IsLower(ch)) { bLower = bLetter = true; }
		        else if(Char.IsLetter(ch)) { bLetter = true; }
		        else
		        {
			        bOnlyLetters = false;

			        if(ch == '.') { bPeriod = true; }
			        else if(ch == ',') { bComma = true; }
			        else if(Char.IsNumber(ch) || IsDigitMultiLang(ch)) { bDigit = true; }
			        else
			        {
                        if (!IsNonDigitNumberPiece(ch))
                        {
                            bOtherNumberDigits = true;
                        }
				        if(Char.IsPunctuation(ch)) { bPunct = true; }
			            else { bOther = true; }
			        }
		        }
	        }
	        
	        // A token made only of letters, and also an empty token, gets the single feature L.
	        if(bOnlyLetters)
	        {
		        ls_str_exemplars_back.Add(sPrefix + "L");
		        return ls_str_exemplars_back;
	        }
	        
	        if(bLetter && !bPunct && !bDigit && !bPeriod && !bComma && !bOther)
	        {
		        string sCaseString = "w";
		        ls_str_exemplars_back.Add(sPrefix + "w");
		        if(bUpper) 
		        { 
			        ls_str_exemplars_back.Add(sPrefix + "A"); 
			        sCaseString += "A";
		        }
		        if(bLower) 
		        { 
			        ls_str_exemplars_back.Add(sPrefix + "a"); 
			        sCaseString += "a";
		        }
		        ls_str_exemplars_back.Add(sPrefix + sCaseString);
	        }
            else if (bDigit && !bLower && !bPunct && !bOther && !bOtherNumberDigits)
	        {
		        // Digits mixed only with upper-case letters, commas or periods are tagged n; A1
		        // fails LooksLikeNumber because of the A, yet lands here.
		        ls_str_exemplars_back.Add(sPrefix + "n");
	        }
	        else
	        {

		        // Everything else gets o, one feature per flag present, and the flags joined: a-1
		        // gives o, w, a, n, p and owanp, and U.S. gives o, w, A, p and owAp.
		        string sCaseString = "o";
		        ls_str_exemplars_back.Add(sPrefix + "o");
		        if(bLetter) 
		        { 
			        sCaseString += "w"; 
			        ls_str_exemplars_back.Add(sPrefix + "w"); 
		        }
		        if(bUpper) 
		        { 
			        sCaseString += "A"; 
			        ls_str_exemplars_back.Add(sPrefix + "A"); 
		        }
		        if(bLower) 
		        { 
			        sCaseString += "a"; 
			        ls_str_exemplars_back.Add(sPrefix + "a"); 
		        }
		        if(bDigit) 
		        { 
			        sCaseString += "n"; 
			        ls_str_exemplars_back.Add(sPrefix + "n"); 
		        }
		        if(bPunct || bComma || bPeriod) 
		        { 
			        sCaseString += "p"; 
			        ls_str_exemplars_back.Add(sPrefix + "p"); 
		        }
		        if(bOther) 
		        { 
			        sCaseString += "u"; 
			        ls_str_exemplars_back.Add(sPrefix + "u");
		        }

		        ls_str_exemplars_back.Add(sPrefix + sCaseString);

	        }
	        return ls_str_exemplars_back;
        }
    }
}
