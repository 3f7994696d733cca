using System;

namespace Docxpdf
{
    /// <summary>
    /// A user-facing conversion failure (invalid file, corrupt XML, rendering error). The message is
    /// meant to be displayed to the user.
    /// </summary>
    public sealed class ConversionException : Exception
    {
        /// <summary>
        /// The message is shown to the user as is; inner keeps the exception that caused it, when
        /// there is one.
        /// </summary>
        public ConversionException(string message, Exception inner = null) : base(message, inner) { }
    }
}
