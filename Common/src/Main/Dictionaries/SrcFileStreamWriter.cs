/*
 * Writes the dictionary text format one item per line as UTF-16, appending to any existing file: a
 * key followed by "::", bare tokens, and quoted strings with escapes.
 */
using System;
using System.IO;

namespace MachineTranslation.Dictionaries
{
	/// <summary>
	/// Summary description for SrcFileStreamWriter.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SrcFileStreamWriter : StreamWriter
	{
		const string cQuote			= "\"";
		const string cSlash			= "\\";
		const string cEscapedQuote	= "\\\"";
		const string cEscapedSlash	= "\\\\";

        private string _strFilename;
		public SrcFileStreamWriter(string strFilename) : base(strFilename, true, System.Text.Encoding.Unicode)
		{
			_strFilename = strFilename;
		}

		public void WriteKey(string key)
		{
			Write(key);
			WriteLine("::");
		}

		public void WriteToken(string token)
		{
			WriteLine(token);
		}

		public void WriteString(string str)
		{
			// Null is written as an empty quoted string. Backslashes are escaped before quotes,
			// since the reverse order would double the backslash added to each quote.
			if (str == null)
				str = "";

			// replace "\" with "\\"

			str = str.Replace(cSlash, cEscapedSlash);
			// replace "\"" with "\\\""
				str = str.Replace(cQuote, cEscapedQuote);

			WriteLine(cQuote + str + cQuote);
		}
	}
}
