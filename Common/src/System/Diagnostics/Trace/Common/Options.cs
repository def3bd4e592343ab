/*
 * Keeps a table of Option objects keyed by id and fills in their state from either command-line
 * tokens or an "option = value" config file. Parsing marks each matched option as set and
 * user-provided and stores its argument. The command-line parser also collects tokens that are not
 * options as extra args. Both parsers end by calling MandatoryOptionsSet, which fills unset
 * mandatory options from their default argument or reports them as missing. Options must be added
 * before parsing, and the getters, Usage and Dump then read the resulting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Common.Utils
{
    public class Options
    {
        // strId, option
        private Dictionary<string, Option> m_dOptsById = new Dictionary<string,Option>();
        // extra args
        private List<string> m_lExtraArgs = new List<string>();

        public void AddOption(Option o)
        {
            // A later option with the same id silently replaces the earlier one.
            m_dOptsById[o.m_strId] = o;
        }

        public bool OptionSet(string strId)
        {
            Option opt;
            // An unknown id returns false here, whereas the value getters below throw for an
            // unknown id.
            if (m_dOptsById.TryGetValue(strId, out opt))
            {
                return opt.m_fSet;
            }
            return false;
        }

        public List<string> ExtraArgs
        {
            get
            {
                // Returns a copy, so callers cannot change the stored list.
                return new List<string>(m_lExtraArgs);
            }
        }

        public bool TryGetOptionVal(string strId, out string value)
        {
            // Uses null as the default when the option is not set.
            return this.TryGetOptionVal(strId, null, out value);
        }

        public bool TryGetOptionVal(string strId, out int value)
        {
            return this.TryGetOptionVal(strId, 0, out value);
        }

        public bool TryGetOptionVal(string strId, int defaultValue, out int value)
        {
            string str;

            // Returns false with the default both when the option is unset and when its text is
            // not an int. For example, "12x" gives defaultValue. Unknown or non-arg ids still
            // throw through the string overload.
            if (this.TryGetOptionVal(strId, out str) && int.TryParse(str, out value))
            {
                return true;
            }
            value = defaultValue;
            return false;
        }

        public bool TryGetOptionVal(string strId, out long value)
        {
            return this.TryGetOptionVal(strId, 0L, out value);
        }

        public bool TryGetOptionVal(string strId, long defaultValue, out long value)
        {
            string str;

            // Works like the int overload. Text such as "1e3" fails long.TryParse and gives
            // defaultValue.
            if (this.TryGetOptionVal(strId, out str) && long.TryParse(str, out value))
            {
                return true;
            }
            value = defaultValue;
            return false;
        }

        public bool TryGetOptionVal(string strId, string defaultValue, out string value)
        {
            Option opt;
            // An unknown id throws ArgumentException and a non-arg option throws
            // InvalidOperationException. Only an unset option falls back to the default.
            if (!m_dOptsById.TryGetValue(strId, out opt))
            {
                throw new ArgumentException("Tried to get arg for undefined option " + strId, "strId");
            }
            if (!opt.m_fTakesArg)
            {
                throw new InvalidOperationException("Tried to get option arg for non-arg option " + strId);
            }
            // m_fSet can also come from MandatoryOptionsSet filling in a default, so true here
            // does not mean the user supplied the value.
            if (opt.m_fSet)
            {
                value = opt.m_strArgument;
                return true;
            }
            value = defaultValue;
            return false;
        }

        public string GetOptionVal(string strId)
        {
            Option opt;
            if (!m_dOptsById.TryGetValue(strId, out opt))
            {
                // Checks for "set" before "takes argument", so an unset non-arg option reports
                // "not set". All failures throw plain Exception.
                throw new Exception("Tried to get arg for undefined option " + strId);
            }
            if (!opt.m_fSet)
            {
                throw new Exception("Tried to get arg for option that was not set");
            }
            if (!opt.m_fTakesArg)
            {
                throw new Exception("Tried to get option arg for non-arg option " + strId);
            }
            return opt.m_strArgument;
        }
        
        public bool GetUserProvided(string strId)
        {
            Option opt;
            if (!m_dOptsById.TryGetValue(strId, out opt))
            {
                throw new ArgumentException("Tried to get 'user-provided' state for undefined option " + strId, "strId");

            }
            // Within this class, only the two ParseOptions paths set this flag. The default
            // fallback in MandatoryOptionsSet sets m_fSet but not this, which keeps defaulted
            // values distinguishable.
            return opt.m_fUserProvided;
        }

        public void Usage(string strProgramName, TextWriter tw)
        {
            // There is no space between the program name and "<Options>".
            tw.WriteLine("Usage: " + strProgramName + "<Options>");
            tw.WriteLine("Mandatory options: ");
            // Makes two passes over the same values so mandatory options are listed before
            // optional ones. The order within each group follows dictionary enumeration.
            foreach (Option opt in m_dOptsById.Values)
            {
                if (opt.m_fMandatory)
                {
                    tw.WriteLine("\t" + opt.UsageString());
                }
            }
            tw.WriteLine("Optional options: ");
            foreach (Option opt in m_dOptsById.Values)
            {
                if (!opt.m_fMandatory)
                {
                    tw.WriteLine("\t" + opt.UsageString());
                }
            }
            {
                // Extended descriptions are printed after both option groups, each prefixed with
                // its option id.
                List<string> lExtras = new List<string>();
                // do this to group extras with their containing options.
                foreach (Option opt in m_dOptsById.Values)
                {
                    if (opt.m_strDescriptionExt != null)
                    {
                        lExtras.Add("\t" + opt.m_strId + ": " + opt.m_strDescriptionExt);
                    }
                }
                if (lExtras.Count > 0)
                {
                    tw.WriteLine("Additional info: ");
                    lExtras.ForEach((curr) => tw.WriteLine(curr));
                }
            }
        }
        // dump non-default options
        public void Dump(TextWriter tw)
        {
            this.Dump(tw, false);
        }
        public void Dump(TextWriter tw, bool ignoreUnknown)
        {
            tw.WriteLine("Options set: ");
            foreach (Option opt in m_dOptsById.Values)
            {
                opt.Dump(tw);                
            }
            // Unknown extras are written space-separated on one line with no trailing newline.
            if (!ignoreUnknown && m_lExtraArgs.Count > 0)
            {
                tw.WriteLine("Additional args not associated with known options: ");
                m_lExtraArgs.ForEach((strCurr) => tw.Write(strCurr + " "));
            }
        }

        // parse options from  simple config file of 
        // "option = value" pairs
        // (lines beginning with ; are comments)
        // a true boolean value is indicated by "true" or "1" 
        //(with comparison done ignoring case)
        // a false boolean value is indicated by the absence of the option.
        public bool ParseOptions(string configPath, out string strError)
        {
            // Reads the whole file at once. A missing file makes ReadAllLines throw rather than
            // return false.
            string[] astrLines = File.ReadAllLines(configPath);
            Dictionary<string, string> opList = new Dictionary<string, string>();
            foreach (string line in astrLines)
            {
                if (!line.Trim().StartsWith(";"))
                {
                    // Only lines with exactly one '=' are kept. Blank lines and lines like "a=b=c"
                    // are dropped without error.
                    string[] astrPair = line.Split('=');
                    if (astrPair.Length == 2)
                    {
                        // A key that repeats in the file makes Dictionary.Add throw instead of
                        // returning an error.
                        opList.Add(astrPair[0].Trim(), astrPair[1].Trim());
                    }
                }
            }

            // Options are marked set as they are reached, so an error partway through leaves
            // earlier options already set.
            foreach (KeyValuePair<string, string> pair in opList)
            {
                Option opt;
                if (m_dOptsById.TryGetValue(pair.Key, out opt))
                {
                    opt.m_fSet = true;
                    opt.m_fUserProvided = true;
                    if (opt.m_fTakesArg)
                    {
                        opt.m_strArgument = pair.Value;
                    }
                    else if (pair.Value.ToLower() == "true" || pair.Value == "1")
                    {
                        // ok
                    }
                    else
                    {
                        strError = "Error: option " + pair.Key + " does not take an argument, but you specified \"" + pair.Value + "\" - use true or 1 instead";
                        return false;
                    }                       
                }
                else
                {
                    strError = "Encountered unknown option " + pair.Key ;
                    return false;
                }
            }
            // Runs the mandatory check, including its default fill-in, only after all lines have
            // been applied.
            if (!this.MandatoryOptionsSet(out strError))
            {                
                return false;
            }
            return true;

        }

        /// <summary>
        /// Has a side effect: an unset mandatory option that has m_strDefaultArg becomes set with
        /// that default. Only mandatory options without a default are reported.
        /// </summary>
        public bool MandatoryOptionsSet(out string strError)
        {
            List<Option> unsetOpts = new List<Option>();
            foreach (Option opt in m_dOptsById.Values)
            {
                if (opt.m_fMandatory && !opt.m_fSet)
                {
                    if (opt.m_strDefaultArg != null)
                    {
                        // use it as fallback if default result is available
                        opt.m_fSet = true;
                        opt.m_strArgument = opt.m_strDefaultArg;
                    }
                    else { 
                        unsetOpts.Add(opt);
                    }
                }
            }
            if (unsetOpts.Count > 0)
            {
                // Lists every missing id, separated by spaces, after a line break and tab.
                strError = "The following mandatory options were not set: \r\n\t";
                foreach (Option opt in unsetOpts)
                {
                    strError += opt.m_strId + " ";
                }
                return false;
            }
            // Callers get an empty string, not null, on success.
            strError = "";
            return true;
        }

        public bool ParseOptions(string[] args, out string strError)
        {
            return this.ParseOptions(args, false, out strError);
        }
        public bool ParseOptions(string[] args, bool ignoreUnknown, out string strError)
        {
            for (int x = 0; x < args.Length; x++)
            {
                // Any token starting with '/' or '-' is treated as an option name, so a value like
                // "-5" in this position is looked up as the option "5".
                if (args[x].StartsWith("/") || args[x].StartsWith("-"))
                {
                    string id = args[x].Substring(1);
                    Option opt;
                    if (m_dOptsById.TryGetValue(id, out opt))
                    {
                        if (opt.m_fTakesArg)
                        {
                            // With no default argument, the next token is always taken as the
                            // argument, even if it looks like an option. For example, "-out -v"
                            // sets out to "-v".
                            if (opt.m_strDefaultArg == null)
                            {
                                //advance to argument
                                if (x < args.Length - 1)
                                {
                                    x++;
                                    opt.m_strArgument = args[x];
                                }
                                else
                                {
                                    strError = "Option " + args[x] + " missing argument";
                                    return false;
                                }
                            }
                            else
                            {
                                // With a default argument, the next token is taken only if it does
                                // not look like an option. For example, ["-level","3"] gives "3",
                                // while ["-level","-v"] or a trailing "-level" gives the default.
                                if (x < args.Length - 1)
                                {
                                    if (args[x + 1].StartsWith("/") || args[x + 1].StartsWith("-"))
                                    {
                                        // next one is an option (not argument)
                                        opt.m_strArgument = opt.m_strDefaultArg;
                                    }
                                    else
                                    {
                                        // otherwise it's an argument
                                        x++;
                                        opt.m_strArgument = args[x];
                                    }
                                }
                                else
                                {
                                    opt.m_strArgument = opt.m_strDefaultArg;
                                }
                            }
                        }
                        // Non-arg options only get these flags. Repeating an arg option overwrites
                        // its earlier argument.
                        opt.m_fSet = true;                        
                        opt.m_fUserProvided = true;
                    }
                    else if (!ignoreUnknown)
                    {
                        strError = "Unrecognized option " + args[x];
                        return false;
                    }
                }
                else
                {
                    m_lExtraArgs.Add(args[x]);
                }
            }
            // Runs after every token is consumed, so a missing mandatory option is reported even
            // when all tokens parsed cleanly.
            if (!this.MandatoryOptionsSet(out strError))
            {
                return false;
            }
            strError = "";
            return true;
        }
    }
}
