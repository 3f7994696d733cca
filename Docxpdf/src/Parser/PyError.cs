/*
 * Sealed exception type that carries only a caller-supplied message string.
 */
using System;
using Docxpdf.Util;

namespace Docxpdf.Parser
{
    public sealed class PyError : Exception
    {
        public PyError(string message) : base(message)
        {
        }
    }
}
