/*
 * Reads and writes the option fields of type T as text. The constructor indexes each public field
 * of T marked with GlobalOptionAttribute, under its own name and under every
 * DeprecatedNameOptionAttribute old name; ReadConfigFile and UpdateFromCommandLine later consult
 * that index. Those readers and SetOption pass each value string to SetParam, which parses it by
 * the field's declared type and stores it through reflection. The writers (WriteConfigFile,
 * DumpSwitches, WriteToFile) go the other way through GetStringValue, which joins collection
 * values with single spaces. LogOptions instead uses ConvertToString, which prints arrays in
 * brackets for the log.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Text;
using Common.Text;
using System.ComponentModel;



namespace Common.Utils
{
    /// <summary>
    /// Helper for setting and dumping from configuration parameters.
    /// </summary>
    [Serializable]
    public class ConfigFileHelper<T>
    {
        /// <summary>
        /// User-specified object which stores configuration parameters
        /// </summary>
        public T Instance { get; protected set; }

        /// <summary>
        /// Maps config param name (string) to FieldInfo
        /// </summary>
        protected Dictionary<string, FieldInfo> m_dict = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigFileHelper()
        {
            // Instance is left as default(T), which is null when T is a class; every field read
            // and write goes through reflection, and reflection ignores the target object for
            // static fields.
            Instance = default(T);

            
            //get dictionary of string->FieldInfo
            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                // Only fields that carry GlobalOptionAttribute, or an attribute derived from it,
                // are indexed. Unmarked public fields can still be set by exact name in
                // ReadConfigFile and SetOption, because both call GetField directly.
                GlobalOptionAttribute att = GetGlobalOptionAttribute(fi);
                if (att != null)
                {
                    m_dict[fi.Name] = fi;

                    foreach (DeprecatedNameOptionAttribute att2 in
                        fi.GetCustomAttributes(typeof(DeprecatedNameOptionAttribute), true))
                    {
                        // An old name maps to the same FieldInfo, so a config line that uses it
                        // sets the current field; if an old name equals another option's name,
                        // whichever assignment comes later in field order wins.
                        m_dict[att2.OldName] = fi;
                    }
                }
            }
        }

        /// <summary>
        /// Look for the GlobalOption attribute
        /// </summary>
        /// <param name="mi"></param>
        /// <returns></returns>
        GlobalOptionAttribute GetGlobalOptionAttribute(MemberInfo mi)
        {
            // Inherited attributes are included because of the true argument; the first
            // GlobalOptionAttribute found is returned, and null means the member is not an option.
            foreach (Object att in mi.GetCustomAttributes(true))
            {
                if (att is GlobalOptionAttribute)
                {
                    return (GlobalOptionAttribute)att;
                }
            }

            return null;
        }

        /// <summary>
        /// Parse string, and set given parameter
        /// </summary>
        private void SetParam(FieldInfo fi, string sValue)
        {
            // Type checks run in a fixed order and each branch returns after a single SetValue.
            // Any exception, including the unsupported-type one at the end, is rethrown wrapped
            // with the field name and the raw value, so callers can see which option failed.
            try
            {
                Type ftype = fi.FieldType;

                //we can convert strings, bools, int, doubles, and floats
                if (ftype == typeof(string)) { fi.SetValue(Instance, sValue); return; }
                // bool.Parse accepts only true or false text, in any letter case; values such as 1
                // or yes throw and end up in the wrapped exception.
                if (ftype == typeof(bool)) { fi.SetValue(Instance, bool.Parse(sValue)); return; }
                if (ftype == typeof(int)) { fi.SetValue(Instance, int.Parse(sValue)); return; }
                // double.Parse and float.Parse use the current culture, so the expected decimal
                // separator depends on the machine's settings.
                if (ftype == typeof(double)) { fi.SetValue(Instance, double.Parse(sValue)); return; }
                if (ftype == typeof(float)) { fi.SetValue(Instance, float.Parse(sValue)); return; }
                if (ftype == typeof(System.Text.Encoding))
                {
                    // The text is passed to Encoding.GetEncoding; GetStringValue writes the
                    // encoding's WebName, so a dumped encoding can be read back by this branch.
                    fi.SetValue(Instance, System.Text.Encoding.GetEncoding(sValue));
                    return;
                } 

                //...or arrays of doubles, floats, ints, bools, strings
                if (ftype == typeof(double[]))
                {
                    // Tokens are parsed in order into a new array that is assigned only after the
                    // loop, so one bad token fails the whole field and leaves its previous value
                    // in place.
                    string[] tokens = WhitespaceTokenize.TokenizeToArray(sValue);
                    double[] vals = new double[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        vals[i] = double.Parse(tokens[i]);
                    }
                    fi.SetValue(Instance, vals);
                    return;
                }

                if (ftype == typeof(float[]))
                {
                    string[] tokens = WhitespaceTokenize.TokenizeToArray(sValue);
                    float[] vals = new float[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        vals[i] = float.Parse(tokens[i]);
                    }
                    fi.SetValue(Instance, vals);
                    return;
                }

                if (ftype == typeof(int[]))
                {
                    string[] tokens = WhitespaceTokenize.TokenizeToArray(sValue);
                    int[] vals = new int[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        vals[i] = int.Parse(tokens[i]);
                    }
                    fi.SetValue(Instance, vals);
                    return;
                }

                if (ftype == typeof(bool[]))
                {
                    string[] tokens = WhitespaceTokenize.TokenizeToArray(sValue);
                    bool[] vals = new bool[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        vals[i] = bool.Parse(tokens[i]);
                    }
                    fi.SetValue(Instance, vals);
                    return;
                }

                if (ftype == typeof(List<string>))
                {
                    // Unlike the string[] branch below, a value with no tokens stays an empty list
                    // here.
                    List<string> sList = new List<string>(WhitespaceTokenize.TokenizeToArray(sValue));
                    fi.SetValue(Instance, sList);
                    return;
                }

                if (ftype == typeof(string[]))
                {
                    string[] toReturn = WhitespaceTokenize.TokenizeToArray(sValue);
                    // No tokens becomes a single empty string rather than an empty array.
                    // GetStringValue prints both {""} and an empty array as "", so either one,
                    // once dumped, reads back as {""}.
                    if (toReturn.Length == 0)
                    {
                        toReturn = new string[] { "" };
                    }
                    fi.SetValue(Instance, toReturn);
                    return;
                }

                // Only arrays of enums reach this check, because the fixed array types return
                // earlier. Each token is parsed case-insensitively into an array created for the
                // element type.
                if (ftype.IsArray && ftype.GetElementType().IsEnum)
                {
                    //We're an array of enums.
                    //Parse an array of strings, then convert each of them.
                    string[] enumArray = WhitespaceTokenize.TokenizeToArray(sValue);
                    Array newArray = Array.CreateInstance(ftype.GetElementType(), enumArray.Length);
                    for (int i = 0; i < enumArray.Length; ++i)
                    {
                        newArray.SetValue(Enum.Parse(ftype.GetElementType(), enumArray[i], true), i);
                    }
                    fi.SetValue(Instance, newArray);
                    return;
                }

                // Enum.Parse with ignoreCase set accepts member names in any letter case as well
                // as numeric strings.
                if (ftype.IsEnum)
                {
                    fi.SetValue(Instance, Enum.Parse(ftype, sValue, true));
                    return;
                }

                throw new Exception("Sorry, I don't know how to parse values of type " + ftype.ToString());
            }   
            catch (Exception ex)
            {
                throw new Exception("Failed to set config field " + fi.Name + " to value " + sValue, ex);
            }
        }

        /// <summary>
        /// Dump the configuration parameters to the given stream as a config file
        /// </summary>
        public void WriteConfigFile(TextWriter tw)
        {
            // Output follows GetFields order. Each option gets a // description line, which
            // ReadConfigFile skips as a comment, followed by a name = value line that it parses
            // back.
            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                GlobalOptionAttribute att = GetGlobalOptionAttribute(fi);
				if (att != null)
				{
					tw.WriteLine("// {0}", att.Description);
					tw.WriteLine("{0} = {1}", fi.Name, GetStringValue(fi,this));
				}
			}
		}
		
		/// <summary>
		/// Dump the configuration parameters to code (the ugly way)
		/// </summary>
		public List<string > DumpSwitches()
		{
			// The parameterless form keeps GetFields order; WriteToFile uses the sorted form.
			return DumpSwitches(false);
		}
		
		public void WriteToFile(string sFilename)
        {
            // Lines are sorted and written without description lines; File.WriteAllLines
            // overwrites an existing file.
            string[] lines = DumpSwitches(true).ToArray();
		    System.IO.File.WriteAllLines(sFilename, lines);
        }

        /// <summary>
        /// Builds name = value lines for marked fields only, in the same format as WriteConfigFile;
        /// fSort uses List.Sort, which applies the default string comparer rather than ordinal
        /// order.
        /// </summary>
        public List<string> DumpSwitches(bool fSort)
        {
            List<string> main = new List<string>();
            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                GlobalOptionAttribute att = GetGlobalOptionAttribute(fi);
                if (att != null)
                {
                    main.Add(string.Format("{0} = {1}", fi.Name, GetStringValue(fi, this)));
                }
            }
            if (fSort)
            {
                main.Sort();
            }
            return main;
        }

        private string GetStringValue(FieldInfo fi, ConfigFileHelper<T> configFileHelper)
        {
            Type ftype = fi.FieldType;
            if (ftype == typeof(string) || ftype == typeof(bool) ||
                ftype == typeof(int) || ftype == typeof(double) ||
                ftype == typeof(float) || ftype.IsEnum )
            {
                // Scalars and enums use ToString, so an enum prints its member name, which
                // SetParam parses back case-insensitively.
                return fi.GetValue(configFileHelper).ToString();
            }
            if (ftype == typeof(System.Text.Encoding))
            {
                return ((System.Text.Encoding)(fi.GetValue(configFileHelper))).WebName;
            }
			if (ftype == typeof(double[]) || ftype == typeof(float[]) ||
				ftype == typeof(int[]) || ftype == typeof(string[]) ||
				ftype == typeof(bool[]) || ftype == typeof(List<string>) ||
                (ftype.IsArray && ftype.GetElementType().IsEnum))
			{
                // The List<string> is copied to an array so that every collection type is joined
                // by the same loop below.
                Array currentArray = null;
                if (ftype == typeof(List<string>))
                {
                    List < string > l =
                        (List<string>)fi.GetValue(configFileHelper);
                    currentArray = l.ToArray();
                }
                else
                {
                    currentArray = (Array)fi.GetValue(configFileHelper);
                }
				
				// Empty collections print as an empty string; otherwise, for example, int[] {1, 2,
				// 3} prints as "1 2 3".
				if (currentArray.Length == 0)
				{
					return "";
				}
				
				StringBuilder sb = new StringBuilder();
				sb.Append(currentArray.GetValue(0).ToString());
				for (int i=1; i<currentArray.Length; i++)
				{
					sb.Append(" ");
					sb.Append(currentArray.GetValue(i));
				}
				return sb.ToString();
			}
			
            // The type set handled here matches the one SetParam parses, so any field type that
            // can be read can also be written.
            throw new Exception("Unknown type " + ftype.ToString());
        }

        /// <summary>
        /// Set a variable to a particular value and logs an appropriate message
        /// </summary>
        /// <param name="OptionName"></param>
        /// <param name="OptionValue"></param>
        /// <returns></returns>
        public bool SetOption(string OptionName, string OptionValue)
        {
            // Looks a field up only by its exact name, bypassing m_dict, so deprecated names are
            // not resolved and unmarked fields are accepted. Unknown names are logged and return
            // false, while parse failures still throw from SetParam.
            FieldInfo myField = typeof(T).GetField(OptionName);
            if (myField == null)
            {
                Logger.WriteLine("ERROR: Unknown configuration parameter \"{0}\"", OptionName);
                return false;
            }
            else
            {
                SetParam(myField, OptionValue);
                return true;
            }
        }

        /// <summary>
        /// Read configuration file, using globals from static class T
        /// </summary>
        public void ReadConfigFile(TextReader tr)
        {
            // A line counts as a comment only when // begins it after optional whitespace; a //
            // later in the line stays part of the value.
            Regex rCommentLine = new Regex(@"^\s*//");
            Regex rBlankLine = new Regex(@"^\s*$");
            // Group 1 is the word-character name and group 2 is everything after the first =, so "
            // depth = 3 " gives the name depth and, after trimming, the value 3; a value may
            // itself contain =.
            Regex rOptionLine = new Regex(@"^\s*(\w+?)\s*=\s*(.*)$");

            string sLine;
            List<string> unknownParamNames = new List<string>();

            while ((sLine = tr.ReadLine()) != null)
            {
                //ignore comments and blank lines
                if (rCommentLine.IsMatch(sLine)) continue;
                if (rBlankLine.IsMatch(sLine)) continue;

                //trim remaining spaces
                sLine = sLine.Trim();

                //is it an option line?
                if (!rOptionLine.IsMatch(sLine))
                {
                    // Any other non-blank line stops reading at once, leaving the options from
                    // earlier lines already set.
                    throw new Exception(string.Format("ERROR: couldn't parse config file line: {0}", sLine));
                }

                Match m = rOptionLine.Match(sLine);

                //parse name and value
                string sName = m.Groups[1].Value;
                string sValue = m.Groups[2].Value.Trim();
                
                //look for associated FieldInfo
                FieldInfo fi = typeof(T).GetField(sName);
                // An exact field name takes priority; the index is consulted only for names that
                // are not fields, which is how deprecated names resolve.
                if (fi == null) // try the dictionary, which includes old names 
                {
                    if (!m_dict.TryGetValue(sName, out fi))
                    {
                        // Unknown names do not stop reading, so every known option in the file is
                        // still applied before the error is raised.
                        unknownParamNames.Add(sName);
                    }
                    else
                    {
                        SetParam(fi, sValue);
                    }
                }
                else
                {
                    //set value appropriately
                    SetParam(fi, sValue);
                }
            }

            if (unknownParamNames.Count > 0)
            {
                foreach (string name in unknownParamNames)
                {
                    Logger.WriteLine(string.Format("ERROR: Unknown configuration parameter \"{0}\"", name));
                }

                // All unknown names are logged first, then a single ArgumentException reports the
                // failure after the whole file has been applied.
                throw new ArgumentException("in ReadConfigFile()");
            }
        }

        /// <summary>
        /// Modified to update globals T from arg list of the form
        /// -param1 value1 -param2 value2 ... -paramN valueN
        /// </summary>
        public void UpdateFromCommandLine(string[] args)
        {
            try
            {
                // Arguments are consumed in pairs, and Substring(1) drops the first character of
                // each name, so "-depth 5" sets depth to 5. Names are looked up only in the index,
                // which includes old names.
                for (int i = 0; i < args.Length; i += 2)
                {
                    string sName = args[i].Substring(1);
                    string sValue = args[i + 1];
                    FieldInfo fi;
                    if (m_dict.TryGetValue(sName, out fi))
                    {
                        SetParam(fi, sValue);
                    }
                    else
                    {
                        Logger.WriteLine("WARNING: Unknown configuration parameter \"{0}\"", sName);
                    }
                }

            }
            catch (Exception)
            {
                // Any exception stops the loop, whether it is a missing value after the last name
                // or a parse failure from SetParam. Pairs before it stay applied, and only this
                // warning is logged.
                Logger.WriteLine("WARNING: couldn't parse args. \n Usage: PhrasalDecoder.exe [-paramName paramValue]");
            }
            
        }

        /// <summary>
        /// Logs a header with the current time, then each marked option as "name: value" using
        /// ConvertToString, which brackets arrays unlike the config-file format.
        /// </summary>
        public void LogOptions()
        {
            Logger.WriteLine("================================");

            Logger.WriteLine("Starting run at {0}", DateTime.Now);
            Logger.WriteLine("Configuration:");
            Logger.WriteLine("-----");

            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                GlobalOptionAttribute att = GetGlobalOptionAttribute(fi);
                if (att != null)
                {
                    Logger.WriteLine("  {0}: {1}", fi.Name, ConvertToString(fi.GetValue(this)));
                }
            }
            Logger.WriteLine("-----");
        }
        /// <summary>
        /// Recursive, so nested arrays get nested brackets; for example int[] {1, 2} becomes "[ 1 2
        /// ]", an empty array becomes "[ ]" and null becomes "".
        /// </summary>
        protected string ConvertToString(object p)
        {
            if (p == null) return "";

            if (p is Array)
            {
                Array a = (Array)p;
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                for (int i = 0; i < a.Length; i++)
                {
                    sb.Append(' ');
                    sb.Append(ConvertToString(a.GetValue(i)));
                }
                sb.Append(" ]");
                return sb.ToString();
            }
            if (p is Encoding)
            {
                return (p as Encoding).WebName;
            }

            return p.ToString();
        }

    }
}
