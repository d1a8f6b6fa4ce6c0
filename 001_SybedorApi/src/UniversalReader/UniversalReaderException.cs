using System;

namespace Sybedor.Api.UniversalReader
{
    /// <summary>
    /// A common exception class for the Universal Reader API.
    /// </summary>
    public sealed class UniversalReaderException : System.Exception
    {
        private int mErrorCode;

        /// <summary>
        /// Initializes a new instance of the UniversalReaderException class.
        /// </summary>
        public UniversalReaderException()
        {
            this.mErrorCode = 0;
        }

        /// <summary>
        /// Initializes a new instance of the UniversalReaderException class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public UniversalReaderException(string message) : base(message)
        {
            this.mErrorCode = 0;
        }

        /// <summary>
        /// Initializes a new instance of the UniversalReaderException class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="errorCode">The error code.</param>
        public UniversalReaderException(string message, int errorCode) : base(message)
        {
            this.mErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <returns>
        /// Returns the error code.
        /// </returns>
        public int GetErrorCode()
        {
            return this.mErrorCode;
        }
    }
} // namespace Sybedor.Api.UniversalReader
