namespace IxtaRo.Engine.Abstractions;

public class PdfEngineException : Exception
{
    public PdfEngineException(string message)
        : base(message)
    {
    }

    public PdfEngineException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Opened without a password and the document is protected — a retry can succeed.</summary>
public sealed class PdfPasswordRequiredException : PdfEngineException
{
    /// <summary>
    /// Catch this before the base PdfEngineException, which would also match it, to prompt for a
    /// password and retry.
    /// </summary>
    public PdfPasswordRequiredException()
        : base("This document is protected. Enter its password to open it.")
    {
    }
}
