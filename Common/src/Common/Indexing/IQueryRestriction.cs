namespace Common.Indexing
{
    /// <summary>
    /// Tells which documents a query may return.
    /// </summary>
    public interface IQueryRestriction<T>
    {
        /// <summary>
        /// True keeps tDoc among the results; false leaves it out.
        /// </summary>
        bool IncludeDocument(T tDoc);
    }
}
