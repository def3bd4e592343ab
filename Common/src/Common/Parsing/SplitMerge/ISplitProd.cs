using System;
using System.Collections.Generic;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// A production with a weight for each combination of parent, left and right subsymbols.
    /// </summary>
    public interface ISplitProd
    {
        /// <summary>The production over the unsplit symbols.</summary>
        Production Prod { get; }

        /// <summary>The weighted subsymbol combinations.</summary>
        IEnumerable<SubProd> SubProds { get; }
    }
}
