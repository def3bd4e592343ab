using System;

namespace Common.Parsing
{
    /// <summary>
    /// Collects the productions read off trees.
    /// </summary>
    public interface IGrammarCollector
    {
        /// <summary>Adds p (once) and returns its production id.</summary>
        int Add(Production p);

        /// <summary>The root symbol of the collected trees.</summary>
        int Root { get; set; }
    }
}
