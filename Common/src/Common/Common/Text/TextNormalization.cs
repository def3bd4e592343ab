using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace Common.Text
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TextNormalizationNormalizer
    {
        private TextNormalizationNormalizerReplace[] replaceField;

        private string nameField;

        private string localesField;

        private string localeGroupField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Replace")]
        public TextNormalizationNormalizerReplace[] Replace
        {
            get
            {
                return this.replaceField;
            }
            set
            {
                this.replaceField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Locales
        {
            get
            {
                return this.localesField;
            }
            set
            {
                this.localesField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string LocaleGroup
        {
            get
            {
                return this.localeGroupField;
            }
            set
            {
                this.localeGroupField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TextNormalizationNormalizerReplace
    {
        private string findField;

        private string replaceField;

        private bool useRegexField;

        /// <remarks/>
        public TextNormalizationNormalizerReplace()
        {
            this.useRegexField = true;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Find
        {
            get
            {
                return this.findField;
            }
            set
            {
                this.findField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Replace
        {
            get
            {
                return this.replaceField;
            }
            set
            {
                this.replaceField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool UseRegex
        {
            get
            {
                return this.useRegexField;
            }
            set
            {
                this.useRegexField = value;
            }
        }
    }

    /// <summary>
    /// The data file "Common.Text.TextNormalization.xml" contains replacements rules for some of the default text normalization in the searcgh instance.
    /// Currently these are the custom rules, in addition to the ICUNormalization.
    /// Following is a sample normalizer from the configuration file:
    /// <!--[<LocaleGroup Alias="All">
    ///    <Locale>en-US</Locale>
    ///    <Locale>ja-JP</Locale>
    ///  </LocaleGroup>] -- The Locale list to use for 
    ///  <Normalizer Name="Kana" LocaleGroup="All">
    ///    <Replace Find="[\u3041-\u３096]" Replace="[\u30A1-\u30FC]" /> <!-- Unicode range for Hiragana -replace with- Katakana -->
    ///  </Normalizer>
    /// </summary>
    public class TextNormalizer
    {
        public const string ConfigFileName = "Common.Text.TextNormalization.xml";

        /// <summary>
        /// ReplaceRule class defines single rule for Text normalization.
        /// Normalization can pereformed using a RegEx if UseRegEx is set to true. IF that is the case, "find" parameter should be valid RegEx, with "replace" same as valid RegEx replacement text.
        /// In case of Non RegEx, find and replace should be simple text.
        /// In addition to the replacements, class exposed property, AlignmentValidAfterNonRegExReplace, which identifies whether we can still consider relativealignment of characters in the string retains,
        /// which happens normally only if we are doing non-RegEx replacements where both replacement occur towards end of the strings and the lengths are same.
        ///  </summary>
        public class ReplaceRule
        {
            /// <summary>
            /// UseRegEx = true
            /// find = [\u3041-\u3096,\u309D-\u309F]
            /// Replace = [\u30A1-\u30F6,\u30FD-\u30FF]
            /// </summary>
            /// <param name="useRegEx"></param>
            /// <param name="find"></param>
            /// <param name="replace"></param>
            public ReplaceRule(string find, string replace, bool useRegEx)
            {
                UseRegEx = useRegEx;
                Find = find;
                Replace = replace;
                AlignmentValidAfterNonRegExReplace = false;
                if (UseRegEx)
                {
                    _Regex = new Regex(find, RegexOptions.Compiled);
                }
                else if (TextNormalizer.DoSpaceLocationsMatch(Find, Replace))
                {
                    AlignmentValidAfterNonRegExReplace = true;
                }
            }

            public bool Apply(string input, out string output)
            {
                bool aligementValid = true;
                if (_Regex != null)
                {
                    Match m = _Regex.Match(input);
                    if (m.Success)
                    {
                        // If yes, validate whether the space location match.
                        if(!TextNormalizer.DoSpaceLocationsMatch(m.Value, Replace))
                        {
                            aligementValid = false;
                        }

                        input = _Regex.Replace(input, Replace); 
                        // a single Regex.Replace won't provide continuous replacement in words like ナナ
                        // it replace the first-> ナナ -> ヌナ, leaving the second ナ as is.
                        // Keep iterating until there are no matches.
                        while (_Regex.IsMatch(input))
                        {
                            string beforereplace = input;
                            input = _Regex.Replace(input, Replace);
                            if (input == beforereplace)
                            {
                                break;
                            }
                        }
                    }
                }
                else // For non RegEx, if the text is found, do the replace.
                {
                    if (input.Contains(Find))
                    {
                        if (!AlignmentValidAfterNonRegExReplace)
                        {
                            aligementValid = false;
                        }
                        input = input.Replace(Find, Replace);
                    }
                }
                output = input;
                return aligementValid;
            }

            /// <summary>
            /// When the find and replace, when both are non-RegEx, and lengths match, 
            /// this property identifies that now relative position of spaces can still be considered valid
            /// </summary>
            public bool AlignmentValidAfterNonRegExReplace { get; set; } 

            protected Regex _Regex;
            protected bool UseRegEx;
            protected string Find;
            protected string Replace;
        }

        /// <summary>
        /// This class represents sets of rules applicable to given set of Locales.
        /// The ApplicableLanguages aer all locales for which the provided rules will be applicable.
        /// </summary>
        public class ReplaceRuleSet
        {
            protected bool IsApplicableToAllLanguages;
            protected HashSet<LanguageMapper.LanguageMap> ApplicableLanguages; // null or empty for "all languages" default rule set

            protected List<ReplaceRule> ReplaceRules;

            public ReplaceRuleSet(List<ReplaceRule> replaceRules, HashSet<LanguageMapper.LanguageMap> applicableLanguages = null, bool isApplicableToAllLanguages = false)
            {
                ReplaceRules = replaceRules;
                ApplicableLanguages = applicableLanguages;
                IsApplicableToAllLanguages = isApplicableToAllLanguages;
            }

            /// <summary>
            /// Apply the respective text normalization rules to the provided input only if the input locale is applicable for the rules.
            /// </summary>
            /// <param name="input"></param>
            /// <param name="lm"></param>
            /// <returns></returns>
            public bool Apply(string input, LanguageMapper.LanguageMap lm, out string output)
            {
                bool aligementValid = true;
                if (IsApplicableToAllLanguages)
                {
                    // Apply to any language
                    foreach (var rule in ReplaceRules)
                    {
                        if (!rule.Apply(input, out input))
                        {
                            aligementValid = false;
                        }
                    }
                }
                else if (ApplicableLanguages != null)
                {
                    if (ApplicableLanguages.Contains(lm) || ApplicableLanguages.Contains(lm.NeutralLang)) // If there is a match for the std language neutral version of the language
                    {
                        foreach (var rule in ReplaceRules)
                        {
                            if (!rule.Apply(input, out input))
                            {
                                aligementValid = false;
                            }
                        }
                    }
                }
                output = input;
                return aligementValid;
            }
        }

        private List<ReplaceRuleSet> ReplaceRuleSetList = new List<ReplaceRuleSet>();
        /// <summary>
        /// Alias such as "All" can be mapped to given set of Languages (locales).
        /// </summary>
        protected Dictionary<string, HashSet<LanguageMapper.LanguageMap>> Alias2LanguageMap = new Dictionary<string, HashSet<LanguageMapper.LanguageMap>>();

        /// <summary>
        /// Checks whether the alignment of spaces is same in given 2 strings.
        /// </summary>
        /// <param name="str1"></param>
        /// <param name="str2"></param>
        public static bool DoSpaceLocationsMatch(string str1, string str2)
        {
            if (str1.Length != str2.Length)
            {
                return false;
            }
            for (int ndxCurrCharStr1 = 0; ndxCurrCharStr1 < str1.Length; ndxCurrCharStr1++)
            {
                if (Char.IsSeparator(str1,ndxCurrCharStr1) != Char.IsSeparator(str2,ndxCurrCharStr1))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Initialize the text normalization from the config file. 
        /// </summary>
        public void Init()
        {
            if (Initialized) return; // Do nothing

            lock (_InitLock)
            {
                if (!Initialized)
                {
                    TextNormalization TextNormalizerConfig = null;
                    using (XmlReader reader = XmlReader.Create(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ConfigFileName)))
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(TextNormalization));
                        TextNormalizerConfig = (TextNormalization)ser.Deserialize(reader);
                    }

                    InitializeAlias2LanguageMap(TextNormalizerConfig);
                    InitializeNormalizerRules(TextNormalizerConfig);

                    Initialized = true;
                }
            }
        }

        public bool Apply(string input, string lang, out string output)
        {
            return Apply(input, GetLanguageMap(lang), out output);
        }

        public bool[] Apply(IList<string> inputArray, string lang)
        {
            var lm = GetLanguageMap(lang);
            return Apply(inputArray, lm);
        }

        public bool[] Apply(IList<string> inputArray, LanguageMapper.LanguageMap lm)
        {
            bool[] allAligementValid = new bool[inputArray.Count];
            for (int ndx = 0; ndx < inputArray.Count; ndx++)
            {
                string normalizedString = null;
                allAligementValid[ndx] = Apply(inputArray[ndx], lm, out normalizedString);
                inputArray[ndx] = normalizedString;
            }
            return allAligementValid;
        }

        /// <summary>
        /// Apply the normalizer rules to given input only if the input locale is applicable for the rules.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="lm"></param>
        /// <returns></returns>
        public bool Apply(string input, LanguageMapper.LanguageMap lm, out string output)
        {
            bool aligementValid = true;
            foreach (var replaceRuleSet in ReplaceRuleSetList)
            {
                aligementValid = replaceRuleSet.Apply(input, lm, out input) && aligementValid;
            }
            output = input;
            return aligementValid;
        }

        private static LanguageMapper.LanguageMap GetLanguageMap(string lang)
        {
            LanguageMapper.LanguageMap lm;
            if (!LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(lang, out lm)
                && !LanguageMapper.Mapper.Instance.TryFindLanguageByInternalAbbreviation(lang, out lm)
                && !LanguageMapper.Mapper.Instance.TryFindLanguageByFullName(lang, out lm)) throw new InvalidDataException(string.Format("Invalid language: {0}", lang));
            return lm;
        }

        /// <summary>
        /// Populate the Normalizer Rules as per the inforamtion specified in the "Common.Text.TextNormalization.xml"
        /// </summary>
        private void InitializeNormalizerRules(TextNormalization TextNormalizerConfig)
        {
            foreach (TextNormalizationNormalizer def in TextNormalizerConfig.Normalizer)
            {
                bool isApplicableToAllLanguages = false;
                HashSet<LanguageMapper.LanguageMap> applicableLanguages = null;
                if (!String.IsNullOrEmpty(def.LocaleGroup)) // If the LocaleGroup Alias is tagged, initialize the available locales
                {
                    string locale_alias = def.LocaleGroup.ToLower();
                    if (!Alias2LanguageMap.TryGetValue(locale_alias, out applicableLanguages))
                    {
                        throw new InvalidDataException(string.Format("Undefined LocaleGroup alias: {0} in Normalizer {1}", locale_alias, def.Name));
                    }
                }
                else if (!String.IsNullOrEmpty(def.Locales))
                {
                    if (def.Locales.Trim().Equals("*"))
                    {
                        isApplicableToAllLanguages = true;
                    }
                    else
                    {
                        applicableLanguages = new HashSet<LanguageMapper.LanguageMap>();
                        var locales = def.Locales.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (var locale in locales)
                        {
                            string language = locale.Trim();
                            LanguageMapper.LanguageMap lm;
                            if (!LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(language, out lm))
                            {
                                throw new InvalidDataException(string.Format("Invalid locale ({0}) in Normalizer {1}", language, def.Name));
                            }
                            applicableLanguages.Add(lm);
                        }
                    }
                }
                else
                {
                    isApplicableToAllLanguages = true;
                }

                var ReplaceRules = new List<TextNormalizer.ReplaceRule>();
                foreach (var replace in def.Replace)
                {
                    ReplaceRules.Add(new TextNormalizer.ReplaceRule(replace.Find, replace.Replace, replace.UseRegex));
                }

                ReplaceRuleSetList.Add(new TextNormalizer.ReplaceRuleSet(ReplaceRules, applicableLanguages, isApplicableToAllLanguages));
            }
        }

        /// <summary>
        /// Initialize the mapping of locales to their aliases e.g. "All" -> ja-jp, en-us
        /// </summary>
        /// <param name="TextNormalizerConfig"></param>
        private void InitializeAlias2LanguageMap(TextNormalization TextNormalizerConfig)
        {
            foreach (TextNormalizationLocaleGroup lg in TextNormalizerConfig.LocaleGroups)
            {
                HashSet<LanguageMapper.LanguageMap> lmList = new HashSet<LanguageMapper.LanguageMap>();
                foreach (string loc in lg.Locale)
                {
                    LanguageMapper.LanguageMap lm;
                    if (!LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(loc, out lm))
                    {
                        throw new InvalidDataException(string.Format("Invalid locale {0} in file ({1}) for alias {2}", loc, ConfigFileName, lg.Alias));
                    }
                    if (lmList.Contains(lm))
                    {
                        throw new InvalidDataException(string.Format("Duplicate locale {0} in file ({1}) for alias {2}", loc, ConfigFileName, lg.Alias));
                    }
                    lmList.Add(lm);
                }

                string alias = lg.Alias.ToLower();
                if (Alias2LanguageMap.ContainsKey(alias))
                {
                    throw new InvalidDataException(string.Format("Duplicate LocaleGroup Alias defined in file ({0}) for alias {1}", ConfigFileName, lg.Alias));
                }
                Alias2LanguageMap.Add(alias, lmList);
            }
        }

        protected object _InitLock = new object();
        protected bool Initialized = false;
    }
}
