using System.IO;

namespace Common.Utils
{
    /// <summary>
    /// One command-line or config-file option of Options: "-id" alone, or "-id argument".
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Stored without the leading "-", which UsageString and Dump add.
        /// </summary>
        public string m_strId;
        public string m_strDescription;
        public string m_strDescriptionExt; // more about the option, listed after the usage
        public bool m_fTakesArg;
        public bool m_fMandatory;
        public string m_strDefaultArg;     // taken when the option is given without its argument, or not given though mandatory
        public bool m_fSet;
        public bool m_fUserProvided;
        public string m_strArgument;

        public Option(string strId, bool fTakesArg, bool fMandatory, string strDescription)
        {
            m_strId = strId;
            m_fTakesArg = fTakesArg;
            m_fMandatory = fMandatory;
            m_strDescription = strDescription;
        }

        /// <summary>
        /// With id "n", an argument and default "5" this gives "-n &lt;arg&gt;\t&lt;description&gt;
        /// (default 5)".
        /// </summary>
        public string UsageString()
        {
            return "-" + m_strId + (m_fTakesArg ? " <arg>" : "") + "\t" + m_strDescription
                + (m_strDefaultArg != null ? " (default " + m_strDefaultArg + ")" : "");
        }

        /// <summary>
        /// Writes only options that were set, with their argument when they take one.
        /// </summary>
        public void Dump(TextWriter tw)
        {
            if (m_fSet)
            {
                tw.WriteLine("\t-" + m_strId + (m_fTakesArg ? " " + m_strArgument : ""));
            }
        }
    }
}
