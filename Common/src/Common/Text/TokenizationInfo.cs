#pragma warning disable 1591

namespace Microsoft.MT.Common.Tokenization
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Common;
    using global::Common.Utils;

    /// <summary>
    /// Text/resource for word breaking
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class WBInfo : IComparer<WBInfo>
    {
        protected CultureInfo m_CultureInfo;
        protected string m_iName;
        protected string m_iFallbackName;
        protected TokenizerType m_type;
        protected string m_DllFilename;
        protected List<string> m_dependencies;
        /// <summary>
        /// Back-off depth. It is 0 for entries configured directly and positive for entries derived
        /// through the fallback constructor.
        /// </summary>
        protected int m_step;
        /// <summary>
        /// Stays Guid.Empty unless a GUID is passed in or copied from a fallback entry.
        /// </summary>
        protected Guid m_GUID = Guid.Empty;

        protected bool m_isDefault;

        public bool IsDefault
        {
            get { return m_isDefault; }
        }
        public void MakeNonDefault()
        {
            m_isDefault = false;
        }

        /// <summary>
        /// For example, "ENU* NLG.ENG d1" gives name ENU, isDefault true, type NLG, fallback ENG
        /// and dependencies [d1].
        /// </summary>
        public static WBInfo ReadFromString(string line, out bool isDefault)
        {
            isDefault = false;
            var mb = line.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            // Too few columns is logged and returns null rather than throwing, with isDefault
            // still false.
            if (mb.Length < 2)
            {
                Logger.WriteLine("Not enough columns in word breaker configuration line: " + line);
                return null;
            }
            WBInfo tokInfo = null;
            try
            {
                string name = mb[0];
                if (name.EndsWith("*"))
                {
                    isDefault = true;
                    name = name.Substring(0, name.Length - 1);
                }
                // The second column must contain a dot. Without one, index [1] throws, and the
                // exception is wrapped below. Anything after a second dot is ignored.
                var types = mb[1].Split('.')[0];
                var fallback = mb[1].Split('.')[1];
                // Enum.Parse is called with ignoreCase true, so "nlg" and "NLG" both parse.
                TokenizerType t = (TokenizerType)Enum.Parse(typeof(TokenizerType), types, true);
                var dependencies = new List<string>();
                for (var i = 2; i < mb.Length; i++)
                    dependencies.Add(mb[i]);
                // The culture is looked up by the name with the trailing '*' already removed.
                var ci = global::Common.LanguageMapper.Mapper.Instance.FindLanguageByInternalAbbreviation(name).Culture;
                tokInfo = new WBInfo(ci, name, t, dependencies, isDefault);
                tokInfo.m_iFallbackName = fallback.ToUpper();
            }
            catch (Exception ee)
            {
                throw new Exception("Error parsing word breaker configuration line: " + line, ee);
            }
            return tokInfo;
        }

        public WBInfo()
        {
        }

        public string ToString(bool isDefault)
        {
            // A non-default entry gets a space where the '*' would be, which keeps the columns
            // aligned. The type.fallback field is left-aligned to 15 characters, and extra spaces
            // are harmless because ReadFromString drops empty entries.
            string name = m_iName + (isDefault ? "*" : " ");
            string s = string.Format("{0} {1,-15} {2}", name, string.Format("{0}.{1}", m_type.ToString(), m_iFallbackName), string.Join(" ", m_dependencies.ToArray()));
            return s;

        }

        public override string ToString()
        {
            return ToString(m_isDefault);
        }
        
        public WBInfo(CultureInfo c, Guid G, string dllFilename, List<string> dependencies, bool isDefault)
            : this(c, G, dllFilename, dependencies)
        {
            m_isDefault = isDefault;
        }
        /// <summary>
        /// The name and fallback both come from the culture's three-letter Windows name in upper
        /// case, the type is fixed to NLG, and the depth stays 0.
        /// </summary>
        public WBInfo(CultureInfo c, Guid G, string dllFilename, List<string> dependencies)
        {
            m_CultureInfo = c;
            m_iName = m_iFallbackName = c.ThreeLetterWindowsLanguageName.ToUpper();
            m_type = TokenizerType.NLG;
            m_GUID = G;
            m_DllFilename = dllFilename;
            m_dependencies = dependencies;
        }
        
        public WBInfo(CultureInfo c, string iName, WBInfo fallBack, int d, bool isDefault)
            : this(c, iName, fallBack, d)
        {
            m_isDefault = isDefault;
        }

        /// <summary>
        /// Copies type, GUID, DLL and the dependency list reference from the fallback entry, so
        /// both entries share one list. The fallback name is taken from the fallback's own fallback
        /// name. For example, d = 2 from an entry of depth 0 gives depth 2.
        /// </summary>
        public WBInfo(CultureInfo c, string iName, WBInfo fallBack, int d)
        {
            m_CultureInfo = c;
            m_iName = iName.ToUpper();
            //because we build iteratively, e.g., ENG -> ENU -> ENA -> ENA_VOICE
            m_step = d + fallBack.Depth;
            m_iFallbackName = fallBack.FallbackInternalName;
            m_type = fallBack.m_type;
            m_GUID = fallBack.m_GUID;
            m_DllFilename = fallBack.m_DllFilename;
            m_dependencies = fallBack.m_dependencies;
        }

        public WBInfo(CultureInfo c, string iName, TokenizerType t, List<string> dependencies, bool isDefault)
            : this(c, iName, t, dependencies)
        {
            m_isDefault = isDefault;
        }
        
        public WBInfo(CultureInfo c, string iName, TokenizerType t, List<string> dependencies)
        {
            m_CultureInfo = c;
            m_iName = m_iFallbackName = iName.ToUpper();
            m_type = t;
            m_dependencies = dependencies;
        }

        /// <summary>
        /// Names compare case-insensitively, and ties are broken by the tokenizer type's name.
        /// </summary>
        public int Compare(WBInfo a, WBInfo b)
        {
            int res = string.Compare( a.m_iName, b.m_iName, true);
            if (res != 0)
                return res;
            return string.Compare(a.TokenizerType.ToString(), b.TokenizerType.ToString());
        }

        [CLSCompliant(false)]
        public static void DumpAll(TokenizationInfo tokInfo, string outfile)
        {
            using (StreamWriter sw = new StreamWriter(outfile))
            {
                tokInfo.WriteOut(sw);
            }
        }

        /// <summary>Reads all the external breaker configuration file.</summary>
        /// <param name="infile">External breaker configuration file.</param>
        [CLSCompliant(false)]
        public static TokenizationInfo ReadAll(string infile)
        {
            // The StreamReader is disposed when ReadFromStream returns or throws.
            if (infile == null)
                throw new ArgumentException("infile cannot be null");
            using (StreamReader sr = new StreamReader(infile))
            {
                return TokenizationInfo.ReadFromStream(sr);
            }
        }

        public static bool IsIVL(CultureInfo c)
        {
            // The invariant culture has an empty Name, which ends the parent walk in PropagateUp.
            return string.IsNullOrEmpty(c.Name);
        }

        [CLSCompliant(false)]
        public static int PropagateUp(WBInfo me, TokenizationInfo tokInfo, bool isDefault)
        {
            // Climbs one parent culture per step, with level counting the steps. The walk stops
            // early when an entry of the same type already exists for that ancestor with depth at
            // most level. Otherwise it adds a derived entry of depth level + me.Depth. The check
            // runs before moving up, so the invariant culture itself is also reached. For example,
            // en-US yields up to two entries, for en and for the invariant culture. The return
            // value is the number of entries added.
            CultureInfo currentCI = me.CultureInfo;
            int level = 0;
            int addCount = 0;
            var wbType = me.TokenizerType;
            while (!IsIVL(currentCI))
            {
                level++;
                currentCI = currentCI.Parent;
                string iname = currentCI.ThreeLetterWindowsLanguageName;
                WBInfo over;
                if (tokInfo.TryGetInfo(iname, wbType, out over) && over.Depth <= level)
                    break;

                tokInfo.AddWbInfo(new WBInfo(currentCI, iname, me, level, isDefault), iname);
                addCount++;
            }
            return addCount;
        }

        public CultureInfo CultureInfo
        {
            get {return m_CultureInfo;}
        }
        public TokenizerType TokenizerType
        {
            get { return m_type; }
        }
        public List<string> Dependencies
        {
            get { return m_dependencies; }
        }
        public string Dll
        {
            get {return m_DllFilename;}
        }
        public Guid GUID
        {
            get { return m_GUID;}
        }
        public string InternalName
        {
            get { return m_iName; }
        }
        public string FallbackInternalName
        {
            get { return m_iFallbackName; }
        }
        public bool IsBackoff
        {
            // If something backed off, it should have depth > 0
            get { return m_step > 0; }
        }
        public int Depth
        {
            get { return m_step; }
        }
    }

}// namespace Microsoft.MT.Common.Tokenization

#pragma warning restore 1591
