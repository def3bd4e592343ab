// Stand-in for PorterLib, the Porter stemmer library that the Stemmer analysis (PorterStemmerAnalyzer) calls and
// that no registry serves. It keeps the three members the analyzer uses and hands the work on to the Porter
// stemmer of Lucene.Net.Analysis.Common (the Snowball "porter" algorithm, Porter's 1980 rules).
namespace PorterLib
{
    public class PorterStemmer
    {
        private Lucene.Net.Tartarus.Snowball.Ext.PorterStemmer m_stemmer;

        public void Init()
        {
            m_stemmer = new Lucene.Net.Tartarus.Snowball.Ext.PorterStemmer();
        }

        public string StemWord(string word)
        {
            m_stemmer.SetCurrent(word);
            m_stemmer.Stem();
            return m_stemmer.Current;
        }
    }
}
