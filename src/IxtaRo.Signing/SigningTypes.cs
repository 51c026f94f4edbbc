using System.Security.Cryptography.X509Certificates;

namespace IxtaRo.Signing;

/// <summary>A certificate with its private key, held in memory only.</summary>
public sealed class SigningCertificate(X509Certificate2 certificate) : IDisposable
{
    public X509Certificate2 Certificate { get; } = certificate;

    public string SubjectName => Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);

    public void Dispose() => Certificate.Dispose();
}

/// <summary>The page corner that a visible signature box sits in.</summary>
public enum SignaturePosition
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
}

/// <summary>A PDF or certificate that the signer cannot use; the message is shown to the user.</summary>
public sealed class PdfSigningException(string message) : Exception(message);
