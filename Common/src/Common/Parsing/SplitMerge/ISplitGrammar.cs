using System;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// A grammar whose symbols are split into latent subsymbols.
    /// </summary>
    public interface ISplitGrammar
    {
        /// <summary>The split production of a production id.</summary>
        ISplitProd GetISplitProd(int p);
    }
}
