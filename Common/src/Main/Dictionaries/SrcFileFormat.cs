/*
 * Converts between parallel source and target sentence lists and a nested, brace-delimited
 * dictionary file. Reading descends through KeyedEntry, TranslationPair, MonoEntry and AttribPair,
 * each parsing its own block and handing the token read past its end back to its caller through a
 * ref parameter. Writing emits the same nesting and groups adjacent sentences with a matching
 * source under one key. With the phrase list enabled, Write also appends PhrList blocks that index
 * every source by its last word; Read skips any block not opening with Translations, so these
 * yield no sentences.
 */
using System;
using System.Collections;
using Common.Utils;

namespace MachineTranslation.Dictionaries
{
	/// <summary>
	/// Summary description for SrcFileFormat.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
		public class SrcFileFormat
	{
        private string _strFilename;
        private bool _bPhrListRequired;
        private PhrList _phrList;

		public SrcFileFormat(string strFilename, bool bPhrListRequired)
		{
            _strFilename = strFilename;
            _bPhrListRequired = bPhrListRequired;
            // _phrList exists only when built through this constructor; the other constructor
            // leaves it null, which holds because it is used only when _bPhrListRequired is true.
            _phrList = new PhrList();
		}

		public SrcFileFormat(string strFilename)
		{
            _strFilename = strFilename;
            _bPhrListRequired = false;
		}

		/// <summary>
		/// Appends to the lists, creating them when null, and each pair adds its source and target
		/// in step. Returns false at the first entry that fails to parse, keeping what was already
		/// appended.
		/// </summary>
		public bool Read(ref ArrayList srcSentences, ref ArrayList tgtSentences)
		{
			SrcFileStreamReader reader = new SrcFileStreamReader(_strFilename);

			if (null == srcSentences)
				srcSentences = new ArrayList();

			if (null == tgtSentences)
				tgtSentences = new ArrayList();						

			int nEntryNum = 0;
            while (-1 != reader.Peek())
			{
                KeyedEntry entry = new KeyedEntry();
                if (!entry.Read(reader))
                    return false;

                foreach (TranslationPair translationPair in entry)
				{
					srcSentences.Add(translationPair.Source);
					tgtSentences.Add(translationPair.Target);
				}

                // The test uses the count before the increment, so progress is reported at entries
                // 0, 1000, 2000 and so on, with the reported position wrapping every 100000.
                if (0 == (nEntryNum++ % 1000))
                    Logger.Instance.Write(nEntryNum % 100000, 100000);
			}

            Logger.Instance.Write(1, 1);

			reader.Close();
			return true;
		}
		
		/// <summary>
		/// Element i of each list forms one pair, so the lists must have equal length. Returns
		/// false on a length mismatch or any exception.
		/// </summary>
		public bool Write(ArrayList srcSentences, ArrayList tgtSentences)
		{
			try
			{
                SrcFileStreamWriter writer = new SrcFileStreamWriter(_strFilename);

				if (srcSentences.Count != tgtSentences.Count)
					return false;

				// This first entry has no key, so the first sentence never matches it and its
				// Write writes nothing. After that, each source that does not match the current
				// key closes that entry, so only adjacent matching sources share one.
				KeyedEntry entry = new KeyedEntry();
                // Yields about 25 progress reports: 100 sentences give 1 + 4 = 5, reporting at
                // indices 0, 5, 10 and so on.
                int nUpdateCount = 1 + (srcSentences.Count / 25);

				for(int i=0; i<srcSentences.Count; i++)
                {
					string strSource = (string)srcSentences[i];
					string strTarget = (string)tgtSentences[i];

					if (!entry.KeyMatches(strSource))
					{
						if (!entry.Write(writer, _bPhrListRequired))
							return false;

						entry = new KeyedEntry();
                    }

                    entry.Add(strSource, strTarget);

					if (_bPhrListRequired)
						AddToPhrList(strSource);
					
					if (0 == (i % nUpdateCount))
						Logger.Instance.Write(i, srcSentences.Count);
				}

                Logger.Instance.Write(1, 1);

				// The last group is still open after the loop and is written here; PhrList blocks
				// follow all translation entries.
				if (!entry.Write(writer, _bPhrListRequired))
					return false;
			
				if (_bPhrListRequired)
					_phrList.Write(writer);
				
				writer.Close();
			} 
            catch
			{
				return false;
			}

            return true;
		}

        /// <summary>
        /// Add strSource to the list of multi-word phrases (phrase Hash list: phrHash)
        /// </summary>
        /// <param name="strSource">String to be added to the list</param>
        /// <returns>True if addition succeeded, false if it failed</returns>
        private bool AddToPhrList(string strSource)
        {
            // Keys on the last word: "new york city" gives key "__city" and phrase
            // "new_york_city". A single word has no space, so LastIndexOf returns -1 and the whole
            // word is used.
            int start = strSource.LastIndexOf(" ") + 1;

            string sLookup = "__" + strSource.Substring(start);
            string sKeyedEntry = strSource.Replace(" ", "_");
            // PhrList
            return _phrList.Add(sLookup, sKeyedEntry);
        }

        /// <summary>
        /// Exclusively used by MWE translation
        /// </summary>
        private class PhrList
        {
            private Hashtable _hash;

            public PhrList()
            {
                _hash = new Hashtable();
            }

            /// <summary>
            /// Keeps duplicates: a phrase added twice is listed twice under its key. Always returns
            /// true.
            /// </summary>
            public bool Add(string strKey, string strPhrase)
            {
                ArrayList entry = null;

                if (!_hash.Contains(strKey))
                    entry = new ArrayList();
                else
                    entry = (ArrayList) _hash[strKey];

                entry.Add(strPhrase);
                _hash[strKey] = entry;

                return true;
            }

            public bool Write(SrcFileStreamWriter writer)
            {
                // Hashtable enumeration order is unspecified, so PhrList blocks come out in no
                // fixed order. Each phrase is written as a quoted string with "^9" appended.
                foreach (DictionaryEntry entry in _hash)
                {
                    writer.WriteKey((string) entry.Key);

                    writer.WriteToken("{");
                    writer.WriteToken("PhrList");
                    {
                        ArrayList list = (ArrayList) entry.Value;
                        foreach (string str in list)
                        {
                            writer.WriteString(str + "^9");
                        }
                    }
                    writer.WriteToken("}");
                }

                return true;
            }
        }

        /// <summary>
        /// Walks a KeyedEntry's pairs by index, starting at -1 so the first MoveNext moves to 0.
        /// Because GetPair returns null outside 0..Count-1, that ends the walk and makes Current
        /// throw before the first MoveNext and after the last.
        /// </summary>
        private class KeyedEntryEnumerator : IEnumerator
        {
            private int _currIndex;
            private KeyedEntry _keyedEntry;

            protected internal KeyedEntryEnumerator(KeyedEntry theEntry)
            {
                _keyedEntry = theEntry;
                _currIndex = -1;
            }

            #region IEnumerator

            public object Current
            {
                get
                {
                    if (_keyedEntry.GetPair(_currIndex) == null)
                        throw new InvalidOperationException();

                    return _keyedEntry.GetPair(_currIndex);
                }
            }

            public bool MoveNext()
            {
                _currIndex++;
                return !(_keyedEntry.GetPair(_currIndex) == null);
            }

            public void Reset()
            {
                _currIndex = -1;
            }

            #endregion
        }

        private class KeyedEntry : IEnumerable
        {
            private string _key;
            private ArrayList _tPairs;

            public KeyedEntry()
            {
                _tPairs = new ArrayList();
            }

            public int Count
            {
                get { return _tPairs.Count; }
            }

            public TranslationPair GetPair(int nIndex)
            {
                if ((nIndex < 0) || (nIndex >= Count))
                    return null;
                return (TranslationPair) _tPairs[nIndex];
            }

            /// <summary>
            /// Called after Read has taken the token that follows "{". It discards one more token
            /// and then counts braces until it reaches the one closing the entry. For a PhrList
            /// block the discarded token is the first phrase string, and later strings are read
            /// without effect until "}".
            /// </summary>
            private bool ReadUnknown(SrcFileStreamReader reader)
            {
                string strToken = reader.GetNextToken();

                int nScopeCount = 1;
                while (nScopeCount > 0)
                {
                    strToken = reader.GetNextToken();
                    if (strToken.Equals("{"))
                        nScopeCount++;
                    else if (strToken.Equals("}"))
                        nScopeCount--;
                }

                return true;
            }

            /// <summary>
            /// Reads one key and its block. A token other than "{" after the key returns true only
            /// when it is null, that is at end of file. A block holding just "}" gives an entry
            /// with no pairs.
            /// </summary>
            public bool Read(SrcFileStreamReader reader)
            {
                _key = reader.GetKey();

                string strToken = reader.GetNextToken();

                if (strToken != "{")
                    return strToken == null;

                strToken = reader.GetNextToken();

                if (!strToken.Equals("Translations"))
                    if (!strToken.Equals("}"))
                        return ReadUnknown(reader);

                // The "Translations" token is still in strToken, and the first
                // TranslationPair.Read skips it because it is not "{". Each pair hands back the
                // token after its closing brace, and the loop ends when that token is the entry's
                // "}".
                while (strToken != "}")
                {
                    TranslationPair translationPair = new TranslationPair();
                    if (translationPair.Read(reader, ref strToken))
                    {
                        // A pair without a Sources lemma takes its source from the key with
                        // underscores turned into spaces, undoing the MWE form: key "new_york"
                        // gives "new york".
                        if (translationPair.Source == null)
                            translationPair.Source = _key.Replace("_", " ");

                        _tPairs.Add(translationPair);
                    }
                }

                return true;
            }

            /// <summary>
            /// An entry that never received a pair has no key and writes nothing. With bMWE, spaces
            /// in the key become underscores.
            /// </summary>
            public bool Write(SrcFileStreamWriter writer, bool bMWE)
            {
                if (_key == null)	// don't write empty entries
                    return true;

                if (bMWE)
                    writer.WriteKey(_key.Replace(" ", "_"));
                else
                    writer.WriteKey(_key);

                writer.WriteToken("{");
                writer.WriteToken("Translations");

                foreach (TranslationPair translationPair in _tPairs)
                {
                    translationPair.Write(writer);
                }

                writer.WriteToken("}");

                return true;
            }

            /// <summary>
            /// Sources up to 200 characters must equal the key exactly. A longer source matches any
            /// key it starts with, including a short key set by an earlier short source, so "abc"
            /// followed by a 300-character source starting with "abc" share one entry.
            /// </summary>
            public bool KeyMatches(string strSource)
            {
                if (_key == null)
                    return false;

                if (strSource.Length <= 200)
                    return strSource.Equals(_key);
                return strSource.StartsWith(_key);
            }

            /// <summary>
            /// The first source sets the key, cut to its first 200 characters when longer.
            /// </summary>
            public void Add(string source, string target)
            {
                if (_key == null)
                {
                    if (source.Length <= 200)
                        _key = source;
                    else
                        _key = source.Substring(0, 200);
                }

                TranslationPair translation = new TranslationPair();
                translation.Source = source;
                translation.Target = target;

                _tPairs.Add(translation);
            }

            #region IEnumerable Members

            public IEnumerator GetEnumerator()
            {
                return new KeyedEntryEnumerator(this);
            }

            #endregion
        }

        private class TranslationPair
        {
            private string _source;
            private string _target;
			
            /// <summary>
            /// Returns false, having consumed the token, when no "{" opens the pair. Otherwise it
            /// reads one MonoEntry per direction until the pair's "}"; only the Sources and Targets
            /// lemmas are kept, and everything else is read and dropped. It leaves strNextToken on
            /// the token after the pair.
            /// </summary>
            public bool Read(SrcFileStreamReader reader, ref string strNextToken)
            {
                if (strNextToken != "{") // the pair before read this one's opening bracket
                    strNextToken = reader.GetNextToken();
                if (!strNextToken.Equals("{"))
                    return false;

                strNextToken = reader.GetNextToken();
                while (strNextToken != "}")
                {
                    MonoEntry monoEntry = new MonoEntry();
                    if (monoEntry.Read(reader, ref strNextToken))
                    {
                        if (monoEntry.Direction.Equals("Sources"))
                            _source = monoEntry.GetValue("Lemma");
                        else if (monoEntry.Direction.Equals("Targets"))
                            _target = monoEntry.GetValue("Lemma");
                    }
                }
                strNextToken = reader.GetNextToken();

                return true;
            }
			
            /// <summary>
            /// Always writes both sides with a quoted Lemma and a fixed Cat of Noun; a null lemma
            /// is written as an empty string.
            /// </summary>
            public bool Write(SrcFileStreamWriter writer)
            {
                writer.WriteToken("{");

                // write source
                MonoEntry source = new MonoEntry();
                source.Direction = "Sources";
                source.AddAttribPair("Lemma", _source, true);
                source.AddAttribPair("Cat", "Noun");
                if (!source.Write(writer))
                    return false;

                MonoEntry target = new MonoEntry();
                target.Direction = "Targets";
                target.AddAttribPair("Lemma", _target, true);
                target.AddAttribPair("Cat", "Noun");
                if (!target.Write(writer))
                    return false;

                writer.WriteToken("}");

                return true;
            }

            public string Source
            {
                get { return _source; }
                set { _source = value; }
            }

            public string Target
            {
                get { return _target; }
                set { _target = value; }
            }
        }

        private class MonoEntry
        {
            private string _direction;
            private ArrayList _attPairs;

            public MonoEntry()
            {
                _attPairs = new ArrayList();
            }

            /// <summary>
            /// strNextToken must hold the direction name on entry. Attribute pairs are read until
            /// AttribPair.Read meets "}". The token after the block's close is then read, which is
            /// either the next direction or the pair's "}".
            /// </summary>
            public bool Read(SrcFileStreamReader reader, ref string strNextToken)
            {
                _direction = strNextToken;
                strNextToken = reader.GetNextToken();
                if (!strNextToken.Equals("{"))
                    return false;

                while (strNextToken != "}")
                {
                    AttribPair attribPair = new AttribPair();
                    if (attribPair.Read(reader, ref strNextToken))
                        _attPairs.Add(attribPair);
                }

                // got to end of this MonoEntry, so set up next token
                // read end of }
                // read next attribute
                strNextToken = reader.GetNextToken();

                return true;
            }

            public bool Write(SrcFileStreamWriter writer)
            {
                writer.WriteToken(_direction);
                writer.WriteToken("{");
                foreach (AttribPair attribPair in _attPairs)
                    if (!attribPair.Write(writer))
                        return false;
                writer.WriteToken("}");

                return true;
            }

            public string Direction
            {
                get { return _direction; }
                set { _direction = value; }
            }

            /// <summary>
            /// Returns the first attribute whose category matches, or null when none does.
            /// </summary>
            public string GetValue(string strCategory)
            {
                foreach (AttribPair attribPair in _attPairs)
                    if (attribPair.Category.Equals(strCategory))
                        return attribPair.Value;

                return null;		// an unknown Category
            }

            public void AddAttribPair(string strCategory, string strValue)
            {
                AddAttribPair(strCategory, strValue, false);
            }

            public void AddAttribPair(string strCategory, string strValue, bool bValueNeedsQuoting)
            {
                AttribPair attribPair = new AttribPair();
                attribPair.Category = strCategory;
                attribPair.Value = strValue;
                attribPair.ValueNeedsQuoting = bValueNeedsQuoting;

                _attPairs.Add(attribPair);
            }
        }

        private class AttribPair
        {
            private string _category;
            private string _value;
            private bool _bValueNeedsQuoting;

            /// <summary>
            /// Reads a category token and then its value. A brace where a category is expected
            /// means the attribute list or an empty block has ended; it returns false with the
            /// brace left in strNextToken.
            /// </summary>
            public bool Read(SrcFileStreamReader reader, ref string strNextToken)
            {
                strNextToken = reader.GetNextToken();

                // if empty MonoEntry, but still has opening + closing brackets
                if (strNextToken.Equals("{") || strNextToken.Equals("}"))
                    return false;

                _category = strNextToken;
                _value = reader.GetNextToken();
                return true;
            }

            public bool Write(SrcFileStreamWriter writer)
            {
                writer.WriteToken(_category);

                // Quoted values go through WriteString's escaping; plain tokens are written as
                // they are.
                if (_bValueNeedsQuoting)
                    writer.WriteString(_value);
                else
                    writer.WriteToken(_value);

                return true;
            }

            public string Category
            {
                get { return _category; }
                set { _category = value; }
            }

            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }

            public bool ValueNeedsQuoting
            {
                get { return _bValueNeedsQuoting; }
                set { _bValueNeedsQuoting = value; }
            }
        }
    }
}
