using System;

namespace Common.LanguageModeling
{
    /// <summary>
    /// Error codes of the translation service's model servers.
    /// </summary>
    public enum TranslationErrorCode
    {
        ModelServerCommunicationError = 0x5001
    }

    /// <summary>
    /// A model (a language model or its server) failed; ErrorCode is the failing call's result.
    /// </summary>
    public class ModelException : Exception
    {
        private readonly int m_iErrorCode;

        public ModelException(string message, int iErrorCode)
            : base(message)
        {
            m_iErrorCode = iErrorCode;
        }

        /// <summary>
        /// The enum value is stored as its number, so ErrorCode reads 0x5001 for
        /// ModelServerCommunicationError.
        /// </summary>
        public ModelException(string message, TranslationErrorCode code)
            : this(message, (int)code)
        {
        }

        /// <summary>
        /// This is the int passed to the constructor, unchecked; it need not be a
        /// TranslationErrorCode value.
        /// </summary>
        public int ErrorCode
        {
            get { return m_iErrorCode; }
        }
    }

    /// <summary>
    /// None of the model servers of a pool answers.
    /// </summary>
    public class NoActiveServerInPoolException : Exception
    {
        public NoActiveServerInPoolException(string message)
            : base(message)
        {
        }
    }
}
