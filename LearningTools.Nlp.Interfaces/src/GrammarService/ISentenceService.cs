/*
 * Sentence-extraction contract, plus extension overloads that call either service with
 * CancellationToken.None, so their operations cannot be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LearningTools.Nlp.GrammarService
{
    public interface ISentenceService : IGrammarService
    {
        Task<List<SentenceInText>> ExtractSentencesAsync(Language lang, string text, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Each overload only forwards its arguments, so any exception from the service passes through
    /// unchanged.
    /// </summary>
    public static class GrammarServiceExtensions
    {
        /// <summary>
        /// Needs a non-null service, because the call is made on it directly.
        /// </summary>
        public static async Task<List<SentenceInText>> ExtractSentencesAsync(this ISentenceService service,
            Language lang, string text) => await service.ExtractSentencesAsync(lang, text, CancellationToken.None);

        public static async Task<List<TextRange>> ExtractSubordinateClausesAsync(this IConstituencyTreeService service,
            Language lang, string text)
            => await service.ExtractSubordinateClausesAsync(lang, text, CancellationToken.None);
    }
}
