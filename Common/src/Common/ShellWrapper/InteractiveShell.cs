/*
 * Turns the public static methods of a given type into console commands. Each input line is split
 * into words and quoted strings; the first word selects a method by name, and the remaining words
 * are converted to that method's parameter types before it is invoked. When a name is not found,
 * the help list is printed along with near matches, found through an ApproxStringIndex that is
 * built on first use over lowercased method names. Errors are logged and reported as a false
 * result rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Reflection;
using System.Collections.Generic;

using Common.Utils;
using Common.Collections;
using Common.TypeManagement;

namespace Common.ShellWrapper
{
    public class InteractiveShell
    {
        protected Type m_type;
        protected bool m_caseSensitive;

        /// <summary>
        /// m_asi and m_dictKeyToFuncs are built together in BuildIndex. The dictionary maps each
        /// lowercased key to the method names that share it.
        /// </summary>
        protected ApproxStringIndex m_asi;
        protected Dictionary<string, List<string>> m_dictKeyToFuncs;

        /// <summary>
        /// Caches the Parse method found for each type, including null for types that have none, so
        /// the reflection search runs once per type.
        /// </summary>
        protected Dictionary<Type, MethodInfo> m_dictParseFunctions = new Dictionary<Type, MethodInfo>();

        public InteractiveShell(Type t, bool caseSensitive = true)
        {
            m_type = t;
            m_caseSensitive = caseSensitive;
        }

        /// <summary>
        /// Reads commands until end of input, when ReadLine returns null. Blank lines are skipped.
        /// </summary>
        public void Interactive()
        {
            while (true)
            {
                Console.Out.Write("> ");
                Console.Out.Flush();
                string s = Console.ReadLine();
                if (s == null)
                {
                    return;
                }
                if (s.Trim().Length > 0)
                {
                    this.RunCommand(s);
                }
            }
        }

        private enum State { Pre, InToken, InSpace, InQuote, InQuoteBackslash };

        /// <summary>
        /// Whitespace separates tokens. A double quote at the start of a token opens a quoted token
        /// that ends at the next quote, and inside it a backslash makes the next character literal.
        /// For example, run "a \"b\" c" x gives run, a "b" c and x. Text right after a closing
        /// quote starts a new token, so "ab"cd gives ab and cd. "" gives an empty token.
        /// </summary>
        private static string[] TokenizeLine(string s)
        {
            List<string> tokens = new List<string>();

            State sOld = State.Pre;
            State sNew = State.Pre;
            int ichStart = -1;
            string sQuote = "";

            for (int i = 0; i < s.Length; i++)
            {
                Char ch = s[i];

                switch (sOld)
                {
                    case State.Pre:
                    case State.InSpace:
                        {
                            if (Char.IsWhiteSpace(ch))
                            {
                                sNew = State.InSpace;
                                ichStart = -1;
                            }
                            else if (ch == '\"')
                            {
                                sNew = State.InQuote;
                                sQuote = "";
                            }
                            else
                            {
                                sNew = State.InToken;
                                ichStart = i;
                            }

                            break;
                        }
                    case State.InToken:
                        {
                            if (Char.IsWhiteSpace(ch))
                            {
                                // A plain token ends at the first whitespace and runs from
                                // ichStart up to, but not including, that character.
                                tokens.Add(s.Substring(ichStart, i - ichStart));
                                sNew = State.InSpace;
                                ichStart = -1;
                            }
                            break;
                        }
                    case State.InQuote:
                        {
                            if (ch == '\"')
                            {
                                tokens.Add(sQuote);
                                sNew = State.InSpace;
                            }
                            else if (ch == '\\')
                            {
                                sNew = State.InQuoteBackslash;
                            }
                            else
                            {
                                sQuote += ch;
                            }
                            break;
                        }
                    case State.InQuoteBackslash:
                        {
                            sQuote += ch;
                            sNew = State.InQuote;
                            break;
                        }
                    default:
                        {
                            throw new Exception("Unknown state " + sOld);
                        }
                }

                sOld = sNew;
            }

            // A plain token still open at the end of the line is flushed here. An unclosed quote
            // throws.
            switch (sOld)
            {
                case State.InToken:
                    {
                        tokens.Add(s.Substring(ichStart, s.Length - ichStart));
                        break;
                    }
                case State.InQuote:
                case State.InQuoteBackslash:
                    {
                        throw new Exception("Unbalanced quotes!");
                    }

            }

            return tokens.ToArray();
        }

        /// <summary>
        /// Any exception, including one for unbalanced quotes, is logged and turned into false.
        /// </summary>
        public bool RunCommand(string s)
        {
            try
            {
                string[] rgs = TokenizeLine(s);
                return RunCommand(rgs);
            }
            catch (Exception e)
            {
                Logger.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Only the first public static method whose name matches is tried. If its parameter count
        /// differs, usage is printed and no other overload is attempted. An empty array, or a name
        /// with no match, prints help, and a given name also gets suggestions.
        /// </summary>
        public bool RunCommand(string[] rgs)
        {
            try
            {
                if (rgs.Length > 0)
                {
                    MethodInfo[] mis = m_type.GetMethods(BindingFlags.Public | BindingFlags.Static);
                    foreach (var mi in mis)
                    {
                        if (Match(mi.Name, rgs[0]))
                        {
                            return RunCommand(mi, rgs);
                        }
                    }
                }

                Help();

                if (rgs.Length > 0)
                {
                    Logger.WriteLine();
                    Logger.WriteLine("Did you mean one of the following:");
                    List<string> ls = NearMatches(rgs[0]);
                    foreach (string s in ls)
                    {
                        Logger.WriteLine("  {0}", s);
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive matching lowercases both strings with the invariant culture before an
        /// ordinal compare.
        /// </summary>
        protected bool Match(string name, string query)
        {
            if (!m_caseSensitive)
            {
                name = name.ToLowerInvariant();
                query = query.ToLowerInvariant();
            }

            return String.CompareOrdinal(name, query) == 0;
        }

        public void Help()
        {
            Logger.WriteLine("Commands: ");

            MethodInfo[] mis = m_type.GetMethods(BindingFlags.Public | BindingFlags.Static);
            Array.Sort<MethodInfo>(mis, (x, y) => x.Name.CompareTo(y.Name));
            foreach(var mi in mis)
            {
                this.Usage(mi);
            }
        }

        /// <summary>
        /// The argument count must equal the parameter count exactly. The result is true unless the
        /// method returns bool and that value is false, so void methods always count as success.
        /// </summary>
        public bool RunCommand(MethodInfo mi, string[] rgs)
        {
            ParameterInfo[] ps = mi.GetParameters();
            if (ps.Length == rgs.Length - 1)
            {
                object[] parms = new object[rgs.Length - 1];

                for (int i = 1; i < rgs.Length; i++)
                {
                    parms[i - 1] = ParseAs(ps[i - 1].ParameterType, rgs[i]);
                }

                object oReturn = mi.Invoke(null, parms);

                return (mi.ReturnType != typeof(bool)) || (bool)oReturn;
            }
            else
            {
                Usage(mi);
                return false;
            }
        }

        /// <summary>
        /// Strings pass through unchanged and enums use Enum.Parse. Any other type needs a static
        /// Parse(string), such as int.Parse. Parse failures throw and are caught by the calling
        /// RunCommand.
        /// </summary>
        public object ParseAs(Type type, string p)
        {
            if (type == typeof(String))
            {
                return p;
            }
            else if (type.IsEnum)
            {
                return Enum.Parse(type, p);
            }

            MethodInfo miParse = GetParseFunction(type);

            if (miParse == null)
            {
                throw new Exception("I don't know how to parse objects of type " + type.ToString());
            }

            return miParse.Invoke(null, new object[] { p });
        }

        /// <summary>
        /// Takes the first public static method named Parse that has exactly one string parameter
        /// which is not out, optional or retval. The result is cached even when it is null.
        /// </summary>
        protected MethodInfo GetParseFunction(Type t)
        {
            if (m_dictParseFunctions.ContainsKey(t))
            {
                return m_dictParseFunctions[t];
            }

            MethodInfo[] mis = t.GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (var mi in mis)
            {
                if (mi.Name != "Parse")
                {
                    continue;
                }

                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length != 1)
                {
                    continue;
                }

                if (ps[0].ParameterType != typeof(string))
                {
                    continue;
                }

                if (ps[0].IsRetval || ps[0].IsOptional || ps[0].IsOut)
                {
                    continue;
                }

                return (m_dictParseFunctions[t] = mi);
            }

            return m_dictParseFunctions[t] = null;
        }

        /// <summary>
        /// A non-null m_asi marks the index as built. Keys are lowercased again by Key, so even in
        /// case-sensitive mode, names that differ only in case share one key and one list.
        /// </summary>
        protected void BuildIndex()
        {
            if (m_asi != null)
            {
                return;
            }

            m_dictKeyToFuncs = new Dictionary<string, List<string>>();

            MethodInfo[] mis = m_type.GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (var mi in mis)
            {
                string key = mi.Name;
                if (!m_caseSensitive)
                {
                    key = key.ToLowerInvariant();
                }

                string keyOff = Key(key);

                List<string> l;
                if (!m_dictKeyToFuncs.TryGetValue(keyOff, out l))
                {
                    m_dictKeyToFuncs[keyOff] = l = new List<string>();
                }

                l.Add(key);
            }

            m_asi = new ApproxStringIndex(new List<string>(m_dictKeyToFuncs.Keys));
        }

        /// <summary>
        /// Walks the match groups in the order FindApproxMatches returns them and adds every method
        /// name under each key. It stops after the first group that brings the total above five, so
        /// more than five names can be returned.
        /// </summary>
        protected List<string> NearMatches(string s)
        {
            if (!m_caseSensitive)
            {
                s = s.ToLowerInvariant();
            }

            BuildIndex();

            List<List<string>> ls = m_asi.FindApproxMatches(Key(s), 5);
            List<string> lsBest = new List<string>();

            for (int i = 0; i < ls.Count; i++)
            {
                foreach (string key in ls[i])
                {
                    List<string> l;
                    if (m_dictKeyToFuncs.TryGetValue(key, out l))
                    {
                        foreach (string v in l)
                        {
                            lsBest.Add(v);
                        }
                    }
                }

                if (lsBest.Count > 5)
                {
                    break;
                }
            }

            return lsBest;
        }

        private string Key(string s)
        {
            return s.ToLower();
        }


        /// <summary>
        /// Prints one line per method, such as Train [file:String] [iters:Int32].
        /// </summary>
        public void Usage(MethodInfo mi)
        {
            ParameterInfo[] ps = mi.GetParameters();

            StringBuilder sb = new StringBuilder();

            sb.Append(mi.Name);

            foreach (var p in ps)
            {
                sb.AppendFormat(" [{0}:{1}]", p.Name, p.ParameterType.Name);
            }

            Logger.WriteLine(sb.ToString());
        }
    }
}
