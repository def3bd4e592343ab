namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Maps the symbols on one tape of an automaton to label ids and back.
    /// </summary>
    public interface IAlphabet
    {
        /// <summary>
        /// Returns the symbol of a label id; throws UnknownLabelIdException for an id not in the alphabet.
        /// </summary>
        string GetSymbol(LabelId lid);

        /// <summary>
        /// Returns the label id of a symbol, adding the symbol if it is new.
        /// </summary>
        LabelId Encode(string symbol);

        /// <summary>
        /// Returns the label id of a known symbol; throws UnknownSymbolException for a new one.
        /// </summary>
        LabelId Lookup(string symbol);
    }
}
