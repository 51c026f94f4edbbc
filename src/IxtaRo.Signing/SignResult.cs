namespace IxtaRo.Signing;

/// <summary>
/// Outcome of a signing operation, including a status flag and human-readable message.
/// </summary>
/// <param name="Success"><see langword="true"/> when the PDF was signed successfully.</param>
/// <param name="Message">Status text, including output filename on success or error details on failure.</param>
public sealed record SignResult(bool Success, string Message)
{
    /// <summary>
    /// Creates a successful result with the given message.
    /// </summary>
    /// <param name="message">Success message, typically naming the signed output file.</param>
    /// <returns>A successful <see cref="SignResult"/>.</returns>
    public static SignResult Ok(string message)
    {
        // Success is fixed to true here, and the message is stored as given with no check, so an
        // empty message still yields a successful result.
        return new SignResult(true, message);
    }

    /// <summary>
    /// Creates a failed result with the given error message.
    /// </summary>
    /// <param name="message">Reason the signing operation did not complete.</param>
    /// <returns>A failed <see cref="SignResult"/>.</returns>
    public static SignResult Fail(string message)
    {
        // Success is fixed to false; callers must put the error details into the message, since
        // the result carries nothing else about the failure.
        return new SignResult(false, message);
    }
}
