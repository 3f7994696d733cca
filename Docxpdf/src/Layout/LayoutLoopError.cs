using System;

namespace Docxpdf.Layout;

/// <summary>Raised when layout makes no forward progress (a bug guard).</summary>
public sealed class LayoutLoopError : Exception
{
    /// <summary>
    /// Carries only a message; no layout state is attached.
    /// </summary>
    public LayoutLoopError(string message)
        : base(message)
    {
    }
}
