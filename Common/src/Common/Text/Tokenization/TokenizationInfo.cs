namespace Microsoft.MT.Common.Tokenization
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>The kinds of word breaker.</summary>
    public enum TokenizerType
    {
        NLG,
    }

    /// <summary>
    /// The word breaker configuration: which word breaker serves each language (by internal name and type),
    /// one line a word breaker as WBInfo reads and writes it.
    /// </summary>
    public class TokenizationInfo
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so "enu.NLG" and "ENU.NLG" are one entry.
        /// </summary>
        private readonly SortedDictionary<string, WBInfo> m_info = new SortedDictionary<string, WBInfo>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string iname, TokenizerType type)
        {
            // For example, "ENU" with NLG gives "ENU.NLG".
            return iname + "." + type;
        }

        public void AddWbInfo(WBInfo info, string iname)
        {
            m_info[Key(iname, info.TokenizerType)] = info;
        }

        public bool TryGetInfo(string iname, TokenizerType type, out WBInfo info)
        {
            return m_info.TryGetValue(Key(iname, type), out info);
        }

        /// <summary>Reads the configuration lines; each language's parent languages fall back to it.</summary>
        public static TokenizationInfo ReadFromStream(StreamReader sr)
        {
            TokenizationInfo tokInfo = new TokenizationInfo();
            List<WBInfo> read = new List<WBInfo>();
            for (string line; (line = sr.ReadLine()) != null; )
            {
                bool isDefault;
                // Blank lines and lines with fewer than two columns are skipped. Any other
                // malformed line throws.
                WBInfo info = line.Trim().Length == 0 ? null : WBInfo.ReadFromString(line, out isDefault);
                if (info != null)
                {
                    tokInfo.AddWbInfo(info, info.InternalName);
                    read.Add(info);
                }
            }
            // Fallbacks are added only after every line is read. A language with its own line has
            // depth 0, so no fallback replaces it, whatever the line order.
            foreach (WBInfo info in read)
                WBInfo.PropagateUp(info, tokInfo, info.IsDefault);
            return tokInfo;
        }

        /// <summary>Writes the word breakers that were read (not those that fall back).</summary>
        public void WriteOut(StreamWriter sw)
        {
            foreach (WBInfo info in m_info.Values)
            {
                // Entries that were read have depth 0 and fallbacks have more, so only the lines
                // that were read are written, in key order.
                if (!info.IsBackoff)
                    sw.WriteLine(info.ToString());
            }
        }
    }
}
