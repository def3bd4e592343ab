/*
 * Reads the dictionary text format as UTF-16, though a byte-order mark overrides that encoding.
 * GetKey returns the text before the first "::" followed by a control character such as a line
 * break. GetNextToken then returns brace tokens, bare words and unquoted string contents one at a
 * time, and returns null once nothing is left.
 */
using System;
using System.IO;

namespace MachineTranslation.Dictionaries
{
	/// <summary>
	/// Summary description for SrcFileStreamReader.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SrcFileStreamReader : StreamReader
	{
        string m_strFilename;

        public SrcFileStreamReader(string strFilename) : base(strFilename, System.Text.Encoding.Unicode, true)
        {
            m_strFilename = strFilename;
        }

        /// <summary>
        /// Control characters are skipped, so a line break left by the previous token never enters
        /// the key. A single colon is kept: "a:b::" followed by a line break yields "a:b", while
        /// "a::b" keeps both colons.
        /// </summary>
        public string GetKey()
        {
            string strKey = "";

            int nVal = -1;
            bool bColonEncountered = false; // to detect the two colon token.
            while (-1 != (nVal = Read()))
            {
                char buf = Convert.ToChar(nVal);
        
                if (buf == ':')
                {
                    if (bColonEncountered == true)
                    {
                        nVal = Peek();
                        buf = Convert.ToChar(nVal);                      
                        if (System.Char.GetUnicodeCategory(buf) == System.Globalization.UnicodeCategory.Control)
                            return strKey;                        
                        else
                            strKey += ":"; // To add the first colon detected - - for all other char
                    }
                    bColonEncountered = true;

                }
                else if (!Char.IsControl(buf))
                {
                    if (bColonEncountered == true)
                        strKey += ":";

                    strKey += buf;
                    bColonEncountered = false;
                }
                               
            }
            if (strKey.Length == 0)
                return null;

            return strKey;
        }

		public string GetNextToken()
		{
			bool bStringToken = false;
			bool bEscapedChar = false;
			string strVal = "";

			int nVal = -1;
			// Whitespace ends a bare word and is skipped between tokens. Inside quotes a backslash
			// makes the next character literal and the closing quote ends the token, so "" gives
			// an empty string rather than null.
			while (-1 != (nVal = Read()))
			{
				char buf = Convert.ToChar(nVal);

                if (!bStringToken && (buf == '"'))
                {
                    bStringToken = true;
                    continue;
                }
									
				if (bStringToken)
				{
					if (!bEscapedChar)
					{
						if (buf == '\\')
						{
							bEscapedChar = true;
							continue;
						}
						else if (buf == '"')
							return strVal;
					}
					else
						bEscapedChar = false;
				}
				else
				{
					if (Char.IsWhiteSpace(buf) || Char.IsSeparator(buf))
					{
						if (strVal.Length > 0)
							return strVal;
					
						continue;
						// Ignore white space
					}

					if (buf == '{' || buf == '}')
					{
						if (strVal.Length > 0)
							return strVal;

						return Convert.ToString(buf);
					}
				}

				strVal += buf;
			}

			if (strVal.Length == 0)
				return null;

			// Reached end of file
			return strVal;
		}
	}
}
