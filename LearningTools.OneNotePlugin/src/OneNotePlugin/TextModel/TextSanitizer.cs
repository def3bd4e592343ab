using System.Net;
using System.Text.RegularExpressions;

namespace LearningTools.TextModel
{
    public interface ITextSanitizer
    {
        string Sanitize(string text);
    }

    /// <summary>
    /// Turns OneNote's text, which holds HTML markup and entities, into plain text
    /// </summary>
    public class TextSanitizer : ITextSanitizer
    {
        private static readonly Regex Markup = new Regex("<[^>]*>");

        public string Sanitize(string text)
        {
            // Tags are removed before decoding, so "&lt;b&gt;" stays as the literal text "<b>".
            // Non-breaking spaces become spaces before trimming.
            return WebUtility.HtmlDecode(Markup.Replace(text, string.Empty)).Replace('\u00A0', ' ').Trim();
        }
    }
}
