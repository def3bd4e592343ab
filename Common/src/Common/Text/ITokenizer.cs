namespace Common.Text
{
    /// <summary>
    /// Splits text into tokens, returned separated by spaces.
    /// </summary>
    public interface ITokenizer
    {
        string Tokenize(string s);
    }

    /// <summary>
    /// Maps the ids of a source vocab onto those of a target vocab.
    /// </summary>
    public interface IVocabMapper
    {
        int this[int i] { get; }
        bool EncodeDuringMapping { get; set; }
        void Flush();
        int TargetToSource(int i);
    }
}
