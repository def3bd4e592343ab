/*
 * Grammar service that returns the text ranges of subordinate clauses for a language.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LearningTools.Nlp.GrammarService
{
    public interface IConstituencyTreeService : IGrammarService
    {
        /// <summary>
        /// Gives its result as a list of start-and-length ranges.
        /// </summary>
        Task<List<TextRange>> ExtractSubordinateClausesAsync(Language lang, string text, CancellationToken cancellationToken);
    }
}
