namespace Common.Text {
    using System.Xml.Serialization;
    using System;
    using System.Diagnostics;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class TextNormalization {
        
        private TextNormalizationLocaleGroup[] localeGroupsField;
        
        private TextNormalizationNormalizer[] normalizerField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("LocaleGroup", IsNullable=false)]
        public TextNormalizationLocaleGroup[] LocaleGroups {
            get {
                return this.localeGroupsField;
            }
            set {
                this.localeGroupsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Normalizer")]
        public TextNormalizationNormalizer[] Normalizer {
            get {
                return this.normalizerField;
            }
            set {
                this.normalizerField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class TextNormalizationLocaleGroup {
        
        private string[] localeField;
        
        private string aliasField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Locale")]
        public string[] Locale {
            get {
                return this.localeField;
            }
            set {
                this.localeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Alias {
            get {
                return this.aliasField;
            }
            set {
                this.aliasField = value;
            }
        }
    }
}
