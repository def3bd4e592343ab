/*
 * Aligns a sequence of letters to its pronunciation by decoding toward a given target. The
 * constructor fills a translation table from a fixed table mapping each English letter to its
 * phone sequence. Align decodes the source against the target and keeps the result only when it
 * reproduces the target exactly.
 */
using System.Collections.Generic;

using Common.Text;
using Common.Collections;

namespace Common.Morph
{
    /// <summary>
    /// Given pairs of [word, letter][space][word, letter] like in
    /// MT &lt;=&gt; \m\ t , convert them into a format decodeable for the L2PDecoder
    /// </summary>
    public class L2PAbbreviationUtils
    {
        // From Wikipedia on the English Language Alphabet
        static string[,] letterNames = 
        {
            {"a", "ey"}, {"b", "b iy"}, {"c", "s iy"}, {"d", "d iy"}, {"e", "iy"},
            {"f", "eh f"}, {"g", "jh iy"}, {"h", "ey ch"}, {"i", "ay"}, {"j", "jh ey"},
            {"k", "k ey"}, {"l", "eh l"}, {"m", "eh m"}, {"n", "eh n"}, {"o", "ow"},
            {"p", "p iy"}, {"q", "k y uw"}, {"r", "aa r"}, {"s", "eh s"}, {"t", "t iy"},
            {"u", "y uw"}, {"v", "v iy"}, {"w", "d ah b ax l y uw"}, {"x", "eh k s"},
            {"y", "w ay"}, {"z", "z iy"}
        };

        public L2PAbbreviationUtils(IVocab v)
        {
            m_voc = v;
            // A handler with zero source and target context widths, used only to score the
            // decoder's search.
            m_fh = new FeatureHandler(0, 0, false, "null", m_voc);
            m_ttable = new TranslationTable(m_voc);
            // Each row of letterNames becomes one table entry: the letter on the source side and
            // its space-separated phones on the target side.
            foreach (Pair<string, string> p in letterNames.PairsFrom2DArray<string>())
                m_ttable.Add(p.First, p.Second);
            m_decoder = new MonoDecoder(1, m_ttable, m_fh, m_voc);
        }

        public Derivation Align(string sSrc, string sTarget)
        {
            SourceSequence ss = new SourceSequence(sSrc.TokenizeToArray(m_voc));
            IList<int> liTarget = sTarget.TokenizeToArray(m_voc);
            Derivation d = m_decoder.Decode(ss, liTarget);
            // Returns null unless the decoded output string equals sTarget exactly.
            return d.Output(m_voc) == sTarget ? d : null;
        }

        ///////
        // Data members
        IVocab m_voc;
        TranslationTable m_ttable;
        FeatureHandler m_fh;
        MonoDecoder m_decoder;

    }
}
