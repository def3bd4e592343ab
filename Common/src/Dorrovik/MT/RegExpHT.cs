using System;
using System.Text.RegularExpressions;
using System.Collections;

using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Dorrovik.MT
{
    [ComVisible(false)]
    class RegExpHT //KEY can be RegExp
    {
        ArrayList List;

        /// <summary>
        /// Inital Structure for finding if one key there or not
        /// </summary>
        public RegExpHT()
        {
            List = new ArrayList(); //all KeyValuePair would be here
        }

        /// <summary>
        /// Adding the new regExp to the search structure
        /// </summary>
        /// <param name="regExp">the regExp for regex search tool</param>
        /// <param name="theValue">the value for the matched string</param>
        public void addRegExp(string regExp, string theValue)
        {
            List.Add(new KeyValuePair(regExp, theValue));
        }

        /// <summary>
        /// Get the value of a given key string
        /// </summary>
        /// <param name="key">the target string</param>
        /// <returns>the value of the target string</returns>
        public string this[string key]
        {
            get
            {
                string strValue;
                if (TryGetValue(key, out strValue))
                    return strValue;
                // Lookup misses throw HashTableAddException, which callers catch by that type.
                throw new HashTableAddException(String.Format("The key does not match any of the Regular Expressions: {0}", key));
            }
        }

        /// <summary>
        /// Find the value of the searched key
        /// return true or false indicate whether we found the string that have a regular expression match
        /// </summary>
        /// <param name="key">the target string for regex search</param>
        /// <param name="value">the value of the key</param>
        /// <returns>true or false indicate whether we found the string that have a regular expression match</returns>
        public bool TryGetValue(string key, out string value)
        {
            value = String.Empty;
            Regex rg;

            for (int i = 0; i < List.Count; i++)
            {
                //find the string first, if we can get a match, then find the value match and return
                rg = new Regex(((KeyValuePair)List[i]).Key, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

                if (rg.IsMatch(key))
                {
                    value = ((KeyValuePair)List[i]).TheValue;
                    // The first match in insertion order wins, even if a later pattern is more
                    // specific.
                    return true;
                }
            }
            // With no patterns or no match, value stays empty.
            return false;
        }
    }

    [ComVisible(false)]
    class KeyValuePair
    {
        string key;
        string theValue;

        public string Key
        {
            get { return key; }
            set
            {
                // Both key and value must be non-empty; a config row with a blank langs or mapto
                // therefore fails while the config loads.
                if (value != null && (!value.Equals("")))
                    key = value;
                else
                    throw new System.ArgumentNullException("Argument can't be null or empty");
            }
        }

        public string TheValue
        {
            get { return theValue; }
            set
            {
                if (value != null && (!value.Equals("")))
                    theValue = value;
                else
                    throw new System.ArgumentNullException("Argument can't be null or empty");
            }
        }
        public KeyValuePair(string keyArg, string valueArg)
        {
            Key = keyArg;
            TheValue = valueArg;
        }
    }
}
