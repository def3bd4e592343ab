using Common.IO;
using Common.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Text
{
    /// <summary>
    /// Utility class that helps in the usage of Unicode, primarily, the ability to retrieve the script for a unicode character
    /// </summary>
    public static class Unicode
    {
        /// <summary>
        /// Defines the various scripts in Unicode, upto version 6.2.0
        /// </summary>
        /// <remarks>
        /// The explicitly assigned values will never change since these values are embedded in Mastered index and segment files as their script information
        /// </remarks>
        public enum Script : byte
        {
            /// <summary>
            /// None is returned for lone or mismatched surrogates. RangeCollection also returns it
            /// for code points outside 0 to 1114111, whereas Unknown covers unlisted code points
            /// inside that span.
            /// </summary>
            None = 0,

            // Static values
            Arabic = 1,
            Common = 2,
            Cyrillic = 3,
            Devanagari = 4,
            Greek = 5,
            Han = 6,
            Hangul = 7,
            Hebrew = 8,
            Hiragana = 9,
            Inherited = 10,
            Katakana = 11,
            Latin = 12,
            Thai = 13,
            /// <summary>
            /// Values from DynamicValueStart up are handed out while loading, in alias-file order,
            /// so they depend on the embedded alias data.
            /// </summary>
            Unknown = 14,

            /// <summary>
            /// Represents the start value for Scripts defined in newer versions of Unicode that have
            /// not been hard coded
            /// </summary>
            DynamicValueStart = 15,
        }

        /// <summary>
        /// Parses the official name (or alias) for the script
        /// </summary>
        /// <param name="scriptName">Name of the script</param>
        /// <exception cref="System.ArgumentNullException">When <paramref name="scriptName"/> is null</exception>
        /// <exception cref="System.ArgumentException">When <paramref name="scriptName"/> cannot be parsed</exception>
        public static Script ParseScriptName(string scriptName)
        {
            return Scripts.Instance.Parse(scriptName);
        }

        /// <summary>
        /// Tries to parse the official name (or alias) for the script
        /// </summary>
        /// <param name="scriptName">Name of the script</param>
        /// <param name="script">the parsed script</param>
        /// <returns>true, if the parsing was successful and the script was retrieved</returns>
        /// <exception cref="System.ArgumentNullException">When <paramref name="scriptName"/> is null</exception>
        public static bool TryParseScriptName(string scriptName, out Script script)
        {
            return Scripts.Instance.TryParse(scriptName, out script);
        }

        /// <summary>
        /// Gets the list of unicode scripts for every character in <paramref name="text"/>
        /// </summary>
        /// <param name="text">Text for which to find out the uncode script</param>
        /// <returns>An array of equal length as <paramref name="text"/></returns>
        public static Script[] GetScripts(string text)
        {
            // Both halves of a surrogate pair get the pair's script. If the pair is invalid, both
            // positions get None, and a trailing surrogate also gets None.
            var result = new Script[text.Length];

            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];

                if (char.IsSurrogate(c))
                {
                    // Move to the next char
                    if (i + 1 < text.Length)
                    {
                        var script = GetScript(c, text[i + 1]);
                        result[i++] = script;
                        result[i] = script;
                    }
                    else
                    {
                        // The last surrogate
                        result[i] = Script.None;
                    }
                }
                else
                {
                    result[i] = GetScript(c);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks of the provided sentence has a unicode script that's in the restricted set
        /// </summary>
        /// <param name="phrase">The string to check for script matching</param>
        /// <param name="slist">Script list to check whether the phrase is of any of the scripts</param>
        /// <param name="fAllowIfAllUniversal">The some of the characters in the given string are all unversal (Script.Common - punctutations, digits, pre-composed characters), determine whether to allow or deny</param>
        public static bool IsThisScript(this string phrase, HashSet<Script> slist, bool fAllowIfAllUniversal = true)
        {
            // Returns true as soon as one non-neutral character is in slist, and characters of
            // other scripts don't decide the result. An empty phrase returns fAllowIfAllUniversal.
            for (int i = 0; i < phrase.Length; i++)
            {
                var c1 = phrase[i];

                if (char.IsWhiteSpace(c1) || char.IsControl(c1) || char.IsDigit(c1) || char.IsSymbol(c1) || char.IsPunctuation(c1) || char.IsSeparator(c1))
                {
                    continue;
                }

                // From here on the final result is false, since a non-neutral character was seen
                // without any match in slist so far.
                fAllowIfAllUniversal = false; // Mark this to be not universal, so don't allow if all universal. Oh, btw, we're positive at this time.

                Script s;
                if (char.IsSurrogate(c1))
                {
                    s = i + 1 < phrase.Length ? GetScript(c1, phrase[i + 1]) : Script.None;
                    // The low half is skipped even when the pair is invalid. That case returns
                    // false right below anyway.
                    i++;
                }
                else
                {
                    s = GetScript(c1);
                }

                if (s == Script.None)
                {
                    Logger.WriteLine("Unknown script for invalid character code {0}", (int)c1);
                    return false;
                }

                if (slist.Contains(s))
                {
                    return true;
                }
            }

            // Every character in the string was universal
            return fAllowIfAllUniversal;
        }

        /// <summary>
        /// Gets the unicode script for the provided character value
        /// </summary>
        /// <param name="value">The char to retrieve the unicode script for</param>
        public static Script GetScript(char value)
        {
            // Lone surrogates never reach the lookup, which throws for a surrogate code unit.
            if (char.IsSurrogate(value))
            {
                return Script.None;
            }

            return Scripts.Instance.GetValue(value);
        }

        /// <summary>
        /// Gets the unicode script for the provided utf16 character value
        /// </summary>
        /// <param name="surrogate">The surrogate character for the multi-byte character</param>
        /// <param name="lowSurrogate">The low surrogate character for the multi-byte character</param>
        public static Script GetScript(char surrogate, char lowSurrogate)
        {
            if (!char.IsSurrogatePair(surrogate, lowSurrogate))
            {
                return Script.None;
            }

            return Scripts.Instance.GetValue(surrogate, lowSurrogate);
        }

        /// <summary>
        /// Gets the unicode script for the provided code point string
        /// </summary>
        /// <param name="codePoint">String containing the code points of the character. Expected to be one or two chars long</param>
        /// <exception cref="ArgumentNullException">codePoint is null</exception>
        public static Script GetScript(string codePoint)
        {
            // An empty string also throws ArgumentNullException. Only the first two chars are
            // read.
            if (codePoint == null || codePoint.Length == 0)
            {
                throw new ArgumentNullException("codePoint", "codePoint must be non-null and at least one character long");
            }

            if (codePoint.Length <= 1)
            {
                return GetScript(codePoint[0]);
            }

            return GetScript(codePoint[0], codePoint[1]);
        }

        /// <summary>
        /// Wordbreaks the given sentence into words determined by changes in unicode scripts.
        /// </summary>
        /// <param name="sentence">Sentence to be wordbroken</param>
        /// <returns>a sequence of words in the given sentence broken down by unicode scripts</returns>
        public static IEnumerable<string> WordbreakByScript(string sentence)
        {
            // Null or strings under three chars come back whole as a single item, and a null input
            // yields a single null.
            if (sentence == null || sentence.Length < 3)
            {
                yield return sentence;
                yield break;
            }

            var token = new StringBuilder(sentence.Length);
            var previousScript = Script.None;
            char surrogate = '\0', currentChar;
            string codePoint = sentence;

            for (int i = 0; i < codePoint.Length; i++)
            {
                currentChar = codePoint[i];

                // A surrogate is held back and joined with the next char before its script is
                // judged.
                if (surrogate > '\0')
                {
                    var currentScript = GetScript(surrogate, currentChar);

                    if (IsWordBreak(currentScript, previousScript))
                    {
                        if (token.Length > 0)
                        {
                            yield return token.ToString();
                            token.Length = 0;
                        }
                    }

                    token.Append(surrogate);
                    token.Append(currentChar);
                    
                    surrogate = '\0';
                    previousScript = currentScript;
                    continue;
                }
                
                if (char.IsSurrogate(currentChar))
                {
                    surrogate = currentChar;
                    continue;
                }

                // Separators and punctuation end the current token and are dropped.
                if (char.IsSeparator(currentChar) || char.IsPunctuation(currentChar))
                {
                    if (token.Length > 0)
                    {
                        yield return token.ToString();
                        token.Length = 0;
                    }
                    continue;
                }

                // Non-Surrogate character:
                var script = GetScript(currentChar);
                if (IsWordBreak(script, previousScript) && token.Length > 0)
                {
                    yield return token.ToString();
                    token.Length = 0;
                }

                token.Append(currentChar);
                previousScript = script;
            }

            // A surrogate held in the last position is never appended.
            if (token.Length > 0)
            {
                yield return token.ToString();
            }
        }

        /// <summary>
        /// Determines whether Script for for current character indicates a word break
        /// </summary>
        /// <param name="current">Character script to evaluate</param>
        /// <param name="previous">character script to compare with for script change</param>
        private static bool IsWordBreak(Script current, Script previous)
        {
            // A None on either side never causes a break, so the first character never starts a
            // new token on its own.
            if (current == Script.None || previous == Script.None)
            {
                return false;
            }

            // Latin next to Common does not break, so "abc123" stays one token, while "abc"
            // followed by Cyrillic splits.
            if (current == Script.Common && previous == Script.Latin || current == Script.Latin && previous == Script.Common)
            {
                return false;
            }

            return current != previous;
        }

        /// <summary>
        /// Lookup tables are built once from the embedded Unicode data, on the first use of
        /// Instance.
        /// </summary>
        private class Scripts
        {
            #region Hard-coded, static script infor downloaded from unicode.org
            /// <summary>
            /// Source of aliases* used to intepret data in the scripts resource (<seealso cref="_kscriptResource"/>),
            ///  as well as parsing script names in this file. *some values such as Unknown, Common and None have no
            /// aliases but are special. For more information give a view:
            /// http://www.unicode.org/reports/tr24/#Script_Names 
            /// </summary>
            private const string _kaliasResource = @"Common.Text.Unicode-PropertyValueAliases.6.2.0.txt.gz";

            /// <summary>
            /// Gzipped version of http://www.unicode.org/Public/6.2.0/ucd/Scripts.txt
            /// Contains the ranges, named scripts, which is the required data needed by 
            /// this utility class. For in-depth information about what is contained,
            /// give a view: http://www.unicode.org/reports/tr24/
            /// </summary>
            private const string _kscriptResource = @"Common.Text.Unicode-Scripts.6.2.0.txt.gz";

            /// <summary>
            /// Gzipped version of http://www.unicode.org/Public/6.2.0/ucd/ScriptExtenions.txt.
            /// </summary>
            private const string _kextensionsResource = @"Common.Text.Unicode-ScriptExtensions.6.2.0.txt.gz";

            /// <summary>
            /// Regular expression pattern used to extract script and aliases for script name from the the script alias resource
            /// </summary>
            private const string _kaliasRegex = @"^sc *; *(?<alias>[^ ;]+) *; *(?<script>[^ ;]+)(?: *; *(?<alias>[^ ;]+))*";

            /// <summary>
            /// Regular expression pattern used to parse the script resource to obtain range information
            /// as well as th script name.
            /// </summary>
            private const string _kscriptRegex = @"^(?<start>[0-9A-F]{4,})(?:\.\.(?<end>[0-9A-F]{4,}))? *; *(?<script>[^ #]+)";
            #endregion

            /// <summary>
            /// Lazy initializer,only to ensure thread safety
            /// </summary>
            private static Lazy<Scripts> _instance = new Lazy<Scripts>(() => Create());

            /// <summary>
            /// Dictionary between human readable script names and <see cref="Script"/> enum. 
            /// </summary>
            private Dictionary<string, Script> _parseMap;

            /// <summary>
            /// Collection of <see cref="Range"/> to provide human readable unicode codepoint and <see cref="Script"/> enum.
            /// </summary>
            private RangeCollection<Script> _scriptRanges;

            public static Scripts Instance { get { return _instance.Value; } }

            public Script Parse(string scriptName)
            {
                if (scriptName == null)
                {
                    throw new ArgumentNullException("scriptName");
                }

                Script script;

                if (_parseMap.TryGetValue(scriptName, out script))
                {
                    return script;
                }

                throw new ArgumentException("Invalid script name: \"" + scriptName + "\"");
            }

            public bool TryParse(string scriptName, out Script script)
            {
                if (scriptName == null)
                {
                    throw new ArgumentNullException("scriptName");
                }

                return _parseMap.TryGetValue(scriptName, out script);
            }

            public Script GetValue(char value)
            {
                return _scriptRanges.GetValue(value);
            }

            public Script GetValue(char surrogage, char lowSurrogage)
            {
                return _scriptRanges.GetValue(char.ConvertToUtf32(surrogage, lowSurrogage));
            }

            private Scripts(RangeCollection<Script> scriptRanges, Dictionary<string, Script> parseMap)
            {
                _scriptRanges = scriptRanges;
                _parseMap = parseMap;
            }

            private static Scripts Create()
            {
                var parseMap = GetParseMap();
                // 1114111 is the highest Unicode code point. Code points listed in no range get
                // Unknown.
                var ranges = new RangeCollection<Script>(GetScriptRanges(parseMap), 0, 1114111, Script.Unknown);
                return new Scripts(ranges, parseMap);
            }

            private static Dictionary<string, Script> GetParseMap()
            {
                var aliasMap = GetScriptAliases();
                var parseMap = new Dictionary<string, Script>();
                int reservedValue = (int) Script.DynamicValueStart;

                foreach (var pair in aliasMap)
                {
                    // The first value is always the full name of the script
                    Script script;
                    // All aliases of one script share a value. The long name is matched to a fixed
                    // enum member by name, or else given the next dynamic value.
                    if (!parseMap.TryGetValue(pair.Value, out script))
                    {
                        if (!Enum.TryParse<Script>(pair.Value, out script))
                        {
                            // checked makes running past the byte range throw OverflowException
                            // instead of wrapping onto a fixed value.
                            script = (Script) checked((byte) reservedValue++);
                        }

                        parseMap[pair.Value] = script;
                    }

                    parseMap[pair.Key] = script;
                }

                return parseMap;
            }

            /// <summary>
            /// Gets a map of script name (or alias) to it's unicode script value
            /// </summary>
            /// <returns>Dictionary of human readable script aliases to their unicode script value</returns>
            /// <remarks><see cref="_kaliasResource"/></remarks>
            private static Dictionary<string, string> GetScriptAliases()
            {
                // Maps each alias to the script's long name; the long name itself is added by
                // GetParseMap. A line like "sc ; Latn ; Latin" gives Latn -> Latin.
                var result = new Dictionary<string, string>();

                using (var scriptAliasResource = ReadCompressedResource(_kaliasResource))
                {
                    var regex = new Regex(_kaliasRegex, RegexOptions.Compiled);
                    Match m = null;
                    string script;
                    foreach (var line in FileEnum.EnumerateLines(scriptAliasResource))
                    {
                        m = regex.Match(line);

                        if (m.Success)
                        {
                            script = m.Groups["script"].Value;

                            // Names with underscores also get an underscore-free key, e.g.
                            // Old_Italic -> OldItalic.
                            if (script.Contains("_"))
                            {
                                result.Add(script.Replace("_", null), script);
                            }

                            foreach (var alias in m.Groups["alias"].Captures.Cast<Capture>())
                            {
                                // Add throws on a repeated alias.
                                result.Add(alias.Value, script);
                            }
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Populates the script ranges enumerable with all the ranges and corresponding scripts.
            /// </summary>
            /// <param name="parseMap">Map of script names and aliases to their script value</param>
            /// <exception cref="InvalidDataException">data was incorectly formatted in the resource</exception>
            private static IEnumerable<Range<Script>> GetScriptRanges(Dictionary<string, Script> parseMap)
            {
                // A line like "0041..005A ; Latin" gives 0x41 to 0x5A, and a single code point
                // gives start equal to end. Lines that don't match, such as comments, are skipped.
                var regex = new Regex(_kscriptRegex, RegexOptions.Compiled);

                using (var scriptResource = ReadCompressedResource(_kscriptResource))
                {
                    foreach (var line in FileEnum.EnumerateLines(scriptResource))
                    {
                        var m = regex.Match(line);

                        if (!m.Success)
                        {
                            continue;
                        }

                        var startStr = m.Groups["start"].Value;
                        var endStr = m.Groups["end"].Value;
                        var scriptName = m.Groups["script"].Value;

                        var start = int.Parse(startStr, NumberStyles.AllowHexSpecifier);
                        var end = !string.IsNullOrEmpty(endStr) ? int.Parse(endStr, NumberStyles.AllowHexSpecifier) : start;

                        Script script;
                        // Every script named in the ranges file must be known from the alias file.
                        if (!parseMap.TryGetValue(scriptName, out script))
                        {
                            throw new InvalidDataException("Unicode Scripts.txt data contains invalid script name: \"" + line + "\"");
                        }

                        yield return new Range<Script>(start, end, script);
                    }
                }
            }

            private static TextReader ReadCompressedResource(string resourceName)
            {
                // A missing resource yields a null stream, which the GZipStream constructor
                // rejects. Disposing the reader closes the whole chain.
                return new StreamReader(new GZipStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), CompressionMode.Decompress));
            }
        }
            
        /// <summary>
        /// Code points up to 0xFFFF are looked up in a flat table. Ranges reaching above it are
        /// kept sorted for binary search, and a range crossing 0xFFFF lands in both.
        /// </summary>
        private class RangeCollection<T>
        {
            private readonly T[] _charTable;
            private readonly List<Range<T>> _charRanges;
            private readonly int _min;
            private readonly int _max;
            private readonly T _defaultValue;

            public RangeCollection(IEnumerable<Range<T>> ranges, int min, int max, T defaultValue)
            {
                if (min < 0 || max < 0)
                {
                    throw new ArgumentOutOfRangeException("min and max must both be non-negative");
                }

                if (max < min)
                {
                    throw new ArgumentOutOfRangeException("max must not be less than min");
                }

                _min = min;
                _max = max;
                _defaultValue = defaultValue;
                _charTable = new T[0xFFFF + 1]; // To accomodate 0xFFFF
                for (int i = 0; i < _charTable.Length; i++)
                {
                    _charTable[i] = _defaultValue;
                }
                _charRanges = new List<Range<T>>();

                foreach (var range in ranges)
                {
                    if (range.Max >= _charTable.Length)
                    {
                        _charRanges.Add(range);
                    }

                    if (range.Min < _charTable.Length)
                    {
                        for (var i = range.Min; i <= Math.Min(_charTable.Length - 1, range.Max); i++)
                        {
                            // A later range overwrites an earlier one for the same char.
                            _charTable[i] = range.Name;
                        }
                    }
                }

                // Sorting uses Range.CompareTo, which throws InvalidDataException on partly
                // overlapping ranges.
                _charRanges.Sort();
            }

            public T GetValue(int value)
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value must be non-negative");
                }

                // Outside [min, max] the result is default(T), not _defaultValue, and for Script
                // that is None.
                if (value < _min || value > _max)
                {
                    // Verification must happen before other operations use this value otherwise
                    // we might end up getting arrayoutofbounds excatly.
                    return default(T);
                }

                // Surrogate code units throw, so a pair must be combined into one code point
                // first.
                if (value < _charTable.Length)
                {
                    // Char.IsSurrogate checks for 0xD800 - 0xDFFF
                    if (char.IsSurrogate((char)value))
                    {
                        throw new ArgumentOutOfRangeException("value", "If a char is surrogate then the whole pair must be passed");
                    }
                    return _charTable[value];
                }

                // Use binary search to find if the range is available within the array
                int index = _charRanges.BinarySearch(new Range<T>(value, value, default(T)));
                return index >= 0 ? _charRanges[index].Name : _defaultValue;
            }
        }

        private struct Range<T> : IComparable<int>, IComparable<Range<T>>
        {
            public int Min;   // code-point
            public int Max;   // code-point

            public T Name;

            public Range(int min, int max, T name)
            {
                if (max < min)
                {
                    throw new ArgumentOutOfRangeException("min must be less than or equal to max");
                }

                Min = min;
                Max = max;
                Name = name;
            }

            /// <summary>
            /// Negative when the whole range lies below other, positive when it lies above, and
            /// zero when it contains other.
            /// </summary>
            public int CompareTo(int other)
            {
                if (Max < other)
                {
                    return -1;
                }

                if (other < Min)
                {
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Disjoint ranges order by position and nested ones compare equal. A partial overlap,
            /// e.g. [10,20] with [15,25], throws.
            /// </summary>
            public int CompareTo(Range<T> other)
            {
                if (Max < other.Min)
                {
                    return -1;
                }

                if (other.Max < Min)
                {
                    return 1;
                }

                if (Min <= other.Min && Max >= other.Max || Min >= other.Min && Max <= other.Max)
                {
                    return 0;
                }

                throw new InvalidDataException("overlapping range detected: " + ToString() + " and " + other.ToString());
            }

            public override string ToString()
            {
                return string.Format("{{ Min={0}, Max={1}, Name={2} }}", Min, Max, Name);
            }
        }
    }
}
