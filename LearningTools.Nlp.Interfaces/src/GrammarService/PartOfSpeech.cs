namespace LearningTools.Nlp.GrammarService
{
    /// <summary>
    /// A new PartOfSpeech field defaults to Unknown, because that member is first and has value 0.
    /// </summary>
    public enum PartOfSpeech
    {
        Unknown,
        Noun,
        Verb,
        Adjective,
        Preposition,
    }
}
