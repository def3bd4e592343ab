// Note: If you are going to modify this in a way that would break backwards compatibility, consider first buliding a new, backwards compatible, object model for reading ini files. 
// ini files are used to specify command line arguments for EXE tool and therefore had a very strong compat bar.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Common.IO
{
    /// <summary>
    /// Section and key lookups are case-sensitive, using the default string comparer of
    /// SortedDictionary.
    /// </summary>
    public class IniFile
    {
        public SortedDictionary<string, SortedDictionary<string, string>> m_Settings = new SortedDictionary<string, SortedDictionary<string, string>>();

        public bool Parse(string strFileName)
        {
            StreamReader sr = new StreamReader(strFileName);
            string strLine = null;

            string currentSectionName = null;
            SortedDictionary<string, string> currentSection = null;
            while ((strLine = sr.ReadLine()) != null)
            {
                // Ignore blanklines and line beginning with ';'
                if (!strLine.StartsWith(";") && strLine.Length != 0)
                {
                    // Leading spaces inside the brackets are dropped, but the greedy group keeps
                    // trailing ones: "[ a ]" gives section "a ".
                    Match match = Regex.Match(strLine, "^\\[\\s*(.*)\\s*\\]$");
                    if (match.Success)
                    {
                        // We found a section of file like "[...]"

                        if (currentSection != null)
                        {
                            // Merge the existing section into the global map
                            m_Settings[currentSectionName] = currentSection;
                        }

                        // capture the section name
                        GroupCollection groups = match.Groups;
                        currentSectionName = groups[1].Value;

                        // Open a new section
                        currentSection = new SortedDictionary<string, string>();
                    }
                    else
                    {
                        // The match is unanchored, and the greedy key group runs to the last '='.
                        // So "a=b=c" gives key "a=b" and value "c". The value keeps trailing
                        // whitespace.
                        match = Regex.Match(strLine, "\\s*(.*)\\s*=\\s*(.*)\\s*");

                        if (match.Success)
                        {
                            // We just found a value "... = ..."

                            // capture the values
                            GroupCollection groups = match.Groups;
                            string key = groups[1].Value.TrimEnd();
                            string value = groups[2].Value;

                            if (currentSection != null)
                            {
                                if (currentSection.ContainsKey(key))
                                {
                                    string.CompareOrdinal(value, currentSection[key]);
                                }

                                // Save the value in the section
                                // New definitions overwrite previous ones
                                currentSection[key] = value;
                            }
                            else
                            {
                                throw new Exception("Key-value pair encountered outside of any section: " + strLine);
                            }
                        }
                        else
                        {
                            throw new Exception("Invalid line encountered in ini file: " + strLine);
                        }
                    }
                }
            }

            if (currentSection != null)
            {
                // Merge a partial trailing section into the final object
                m_Settings[currentSectionName] = currentSection;
            }

            // Always true; every parse error throws instead.
            return true;
        }

        public void Dump()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, SortedDictionary<string, string>> kvp1 in m_Settings)
            {
                System.Console.WriteLine("[" + kvp1.Key + "]");
                foreach (System.Collections.Generic.KeyValuePair<string, string> kvp2 in kvp1.Value)
                {
                    System.Console.WriteLine(kvp2.Key + "=" + kvp2.Value);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown section.
        /// </summary>
        public SortedDictionary<string, string> GetSection(string strArea)
        {
            if (!m_Settings.ContainsKey(strArea))
                return null;

            return m_Settings[strArea];
        }

        public string GetSetting(string strArea, string strSetting)
        {
            if (!m_Settings.ContainsKey(strArea))
                return null;

            if (m_Settings[strArea].ContainsKey(strSetting))
                return m_Settings[strArea][strSetting];

            return null;
        }

        /// <summary>
        /// Creates no section; an unknown strArea throws KeyNotFoundException.
        /// </summary>
        public void SetSetting(string strArea, string strSetting, string strValue)
        {
            m_Settings[strArea][strSetting] = strValue;
        }

        public IEnumerable<string> GetSectionNames()
        {
            foreach (string s in m_Settings.Keys)
            {
                yield return s;
            }
        }
    }
}
