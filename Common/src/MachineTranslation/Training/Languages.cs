/*
 * Describes languages by their culture and a one-letter code, and resolves a language name,
 * one-letter code, three-letter Windows name or LCID to such a description. LanguageInfo keeps a
 * converted culture and exposes names, LCID and a text encoding derived from it.
 * LanguageInfoMapper fills static lookup tables once, from its static instance, and its static
 * GetLanguageInfo overloads use those tables or build a new LanguageInfo from a CultureInfo. The
 * overloads that take a mapping rule resolve the language first and then rebuild it from the LCID
 * with that rule, keeping the one-letter code.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Dorrovik.MT;

namespace MachineTranslation.Training
{

    [ComVisible(false)]
    public class LanguageInfo
	{
    protected string m_strSingleLetterAbbrev;
		protected System.Globalization.CultureInfo m_cultInfo;
      
    public System.Globalization.CultureInfo CultureInfo
    {
      get
      {
        return m_cultInfo;
      }
    }

     
     public LanguageInfo(System.Globalization.CultureInfo ci, string strSingleLetterAbbrev)
        {
          // The stored culture is not ci itself but the one returned by converting ci's name, so
          // the properties below describe the converted culture.
          m_cultInfo = new Dorrovik.MT.CultureInfo(ci.Name).GetMSRMTSupportedCulture();
          this.m_strSingleLetterAbbrev = strSingleLetterAbbrev;
      }

    public LanguageInfo(System.Globalization.CultureInfo ci, string strSingleLetterAbbrev, string MappingRule)
    {
      m_cultInfo = new Dorrovik.MT.CultureInfo(ci.Name, MappingRule).GetMSRMTSupportedCulture();
      this.m_strSingleLetterAbbrev = strSingleLetterAbbrev;
    }

    public string SingleLetter
    {
      get
      {
        return this.m_strSingleLetterAbbrev;
      }
    }

    public string WinAbbrev
    {
      get
      {
        return m_cultInfo.ThreeLetterWindowsLanguageName;
      }
    }



    public string Name
    {
      get
      {
        return m_cultInfo.DisplayName;
      }
    }

		public int LCID
		{
			get
			{
				return m_cultInfo.LCID;
			}
		}

    public System.Text.Encoding Encoding
    {
      get
      {
        // Cultures whose ANSI code page is 1252 get that code page; every other culture gets
        // UTF-16 through Encoding.Unicode.
        if (m_cultInfo.TextInfo.ANSICodePage == 1252)
        {
          return System.Text.Encoding.GetEncoding(1252);
        }

        return System.Text.Encoding.Unicode;
      }
    }

    /// <summary>
    /// True only when the neutral name is one of the ten two-letter codes listed below.
    /// </summary>
    protected bool IsCentralEuropean()
    {
      return NeutralName == "en"
        || NeutralName == "es"
        || NeutralName == "de"
        || NeutralName == "fr"
        || NeutralName == "it"
        || NeutralName == "nl"
        || NeutralName == "pt"
        || NeutralName == "sv"
        || NeutralName == "da"
        || NeutralName == "no"
        ;
    }

    public string FullLangName
    {
      get
      {
        return m_cultInfo.ToString();
      }
    }

    /// <summary>
    /// A specific culture maps to its parent's name, so "en-US" gives "en"; a neutral culture gives
    /// its own name, in lowercase.
    /// </summary>
    public static string GetNeutralName(System.Globalization.CultureInfo ci)
    {
      if (ci.IsNeutralCulture)
      {
        return ci.Name.ToLower();
      }

      return ci.Parent.Name.ToLower();
    }

    public string NeutralName
    {
      get
      {
        return GetNeutralName(m_cultInfo);
      }
    }

  }
  [ComVisible(false)]
  public class LanguageInfoMapper
  {
    /// <summary>
    /// Static tables are filled by the private constructor, which runs once when theInstance is
    /// created.
    /// </summary>
    protected static Hashtable m_dictBy3Letter = new Hashtable();
    protected static StringDictionary m_abbrevDict = new StringDictionary();
    /// <summary>
    /// Static field initializers run in textual order, so this field must stay after the two
    /// tables; otherwise the constructor would find them still null.
    /// </summary>
    protected static LanguageInfoMapper theInstance = new LanguageInfoMapper();

    private LanguageInfoMapper()
    {
      // StringDictionary stores keys in lowercase, which is why ConvertSingleLetterToWinAbbrev
      // turns them back to uppercase. A three-letter name missing from this table looks up as
      // null, so such languages get a null single letter.
      m_abbrevDict.Add("CHS", "C");
      m_abbrevDict.Add("DEU", "G");
      m_abbrevDict.Add("ENU", "E");
      m_abbrevDict.Add("ESN", "S");
      m_abbrevDict.Add("FRA", "F");
      m_abbrevDict.Add("ITA", "I");
      m_abbrevDict.Add("JPN", "J");
      m_abbrevDict.Add("KOR", "K");
      m_abbrevDict.Add("RUS", "R");
      m_abbrevDict.Add("PTB", "P");
      m_abbrevDict.Add("CHT", "T");
      m_abbrevDict.Add("NLD", "N");
      m_abbrevDict.Add("ARA", "A");
      m_abbrevDict.Add("HEB", "H");

      foreach (System.Globalization.CultureInfo ci in System.Globalization.CultureInfo.GetCultures(CultureTypes.AllCultures))
      {
        LanguageInfo li = new LanguageInfo(ci, m_abbrevDict[ci.ThreeLetterWindowsLanguageName]);
        // Among all cultures, the first one seen for each three-letter name is kept.
        if (!m_dictBy3Letter.ContainsKey(ci.ThreeLetterWindowsLanguageName))
          m_dictBy3Letter.Add(ci.ThreeLetterWindowsLanguageName, li);
      }

      foreach (System.Globalization.CultureInfo ci in System.Globalization.CultureInfo.GetCultures(CultureTypes.NeutralCultures))
      {
        LanguageInfo li = new LanguageInfo(ci, m_abbrevDict[ci.ThreeLetterWindowsLanguageName]);
        // Neutral cultures then overwrite those entries, so a neutral culture stands for its
        // three-letter name wherever one exists.
        m_dictBy3Letter[ci.ThreeLetterWindowsLanguageName] = li;
      }
    }

    public static LanguageInfo GetLanguageInfo(string strLangName, string MappingRule)
    {
      LanguageInfo languageInfo = LanguageInfoMapper.GetLanguageInfo(strLangName);

      return new LanguageInfo(new System.Globalization.CultureInfo(languageInfo.LCID), languageInfo.SingleLetter, MappingRule);
    }

    public static LanguageInfo GetLanguageInfo(string strLangName)
    {
      // Input is uppercased and then sorted by length: one letter is turned into a three-letter
      // name, three letters are looked up in the table, and any other length is tried as a culture
      // name and then as a display name.
      string langName = strLangName.ToUpper();
      if (langName.Length == 1)
      {
                langName = ConvertSingleLetterToWinAbbrev(langName);
				// A one-letter code is returned unchanged when no table value matches it, so a
				// length of 1 here means the letter is unknown.
				if (langName.Length == 1)
				{
                    throw (new ArgumentException("Invalid language specified"));
				}
      }

      if (langName.Length != 3)
      {
        try
        {
          System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(langName);
          return new LanguageInfo(ci, m_abbrevDict[ci.ThreeLetterWindowsLanguageName]);
        }
        catch (ArgumentException)
        {
        }

        foreach (System.Globalization.CultureInfo ci in System.Globalization.CultureInfo.GetCultures(CultureTypes.AllCultures))
        {
          if (ci.DisplayName.ToUpper() == langName.Trim())
          {
            return new LanguageInfo(ci, m_abbrevDict[ci.ThreeLetterWindowsLanguageName]);
          }
        }

        throw new ArgumentException();
      }

      // Hashtable returns null for a missing key, and that null is turned into an
      // ArgumentException.
      LanguageInfo li = (LanguageInfo)m_dictBy3Letter[langName];
      if (li == null)
      {
        throw new ArgumentException();
      }

      return (li);
    }

    public static LanguageInfo GetLanguageInfo(int iLCID, string MappingRule)
    {
      LanguageInfo languageInfo = LanguageInfoMapper.GetLanguageInfo(iLCID);

      return new LanguageInfo(new System.Globalization.CultureInfo(languageInfo.LCID), 
                              languageInfo.SingleLetter, 
                              MappingRule);
    }

    

    /// <summary>
    /// Builds a new LanguageInfo from the LCID each time instead of using the table.
    /// </summary>
    public static LanguageInfo GetLanguageInfo(int iLCID)
    {
      System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(iLCID);
      if (ci == null)
      {
        throw new ArgumentException("LCID value " + iLCID.ToString() + " is invalid.");
      }
      LanguageInfo li = new LanguageInfo(ci, m_abbrevDict[ci.ThreeLetterWindowsLanguageName]);

      return li;
    }

    protected static string ConvertSingleLetterToWinAbbrev(string singleLetter)
    {
      // Searches the table values one by one for the letter and returns the matching key in
      // uppercase, so "E" gives "ENU".
      foreach (DictionaryEntry de in m_abbrevDict)
      {
        if ((string)de.Value == (singleLetter))
        {
          return ((string)de.Key).ToUpper();
        }
      }

      return singleLetter;
    }
	}
}
