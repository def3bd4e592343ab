namespace BelviNex
{
    /// <summary>
    /// Extraction of one split part of the corpus, run asynchronously by ExtractingPhrase.
    /// </summary>
    delegate void ExtractPhrDelegate(int id);
}
