using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace IxtaRo.Signing;

/// <summary>
/// Where to place a visible signature widget on the <paramref name="PageNumber"/> page.
/// </summary>
/// <param name="PageNumber">Index of the target page.</param>
/// <param name="Position">Anchor for the widget box; default is bottom-right.</param>
public sealed record PdfVisibleSignature(int PageNumber, SignaturePosition Position = SignaturePosition.BottomRight)
{
}

/// <summary>
/// Optional metadata embedded in the signature dictionary and CMS signed attributes.
/// </summary>
/// <param name="SignerName">Human-readable signer name (<c>/Name</c> in the /Sig dict).</param>
/// <param name="Reason">Why the signer is signing (<c>/Reason</c>).</param>
/// <param name="Location">Signing location (<c>/Location</c>).</param>
/// <param name="ContactInfo">Contact hint such as an email (<c>/ContactInfo</c>).</param>
/// <param name="SigningTime">Override signing time; when omitted, uses current UTC time at signing.</param>
/// <param name="Visible">When set, adds a visible annotation rectangle and widget to the target page.</param>
public sealed record PdfSignRequest(string? SignerName = null, string? Reason = null, string? Location = null,
    string? ContactInfo = null, DateTimeOffset? SigningTime = null, PdfVisibleSignature? Visible = null)
{
}
