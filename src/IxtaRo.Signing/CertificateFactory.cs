/*
 * Produces signing certificates, either by loading a PKCS#12 blob from bytes or a file, or by
 * generating a new self-signed 2048-bit RSA certificate. A cryptographic load failure is rethrown
 * as PdfSigningException with the library's message appended. Both paths load the key as
 * exportable and ephemeral, so it is held in memory and not persisted to a key store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxtaRo.Signing;

public static class CertificateFactory
{
    public static SigningCertificate LoadFromPfx(byte[] pfx, string password)
    {
        ArgumentNullException.ThrowIfNull(pfx);
        try
        {
            // EphemeralKeySet keeps the private key in memory only, and Exportable lets it be
            // exported again.
            var flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
            return new SigningCertificate(X509CertificateLoader.LoadPkcs12(pfx, password, flags));
        }
        catch (CryptographicException ex)
        {
            throw new PdfSigningException("The certificate could not be opened. Check the file and password. " + ex.Message);
        }
    }

    public static SigningCertificate LoadFromPfxFile(string path, string password)
    {
        // File read errors such as a missing path are not translated; only cryptographic failures
        // inside LoadFromPfx become PdfSigningException.
        return LoadFromPfx(File.ReadAllBytes(path), password);
    }

    public static SigningCertificate CreateSelfSigned(string commonName, string? email = null, TimeSpan? validity = null, DateTimeOffset? notBefore = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commonName);

        using var key = RSA.Create(2048);
        // When an email is given it becomes a second relative name, E=, and both values go through
        // Escape.
        var subject = string.IsNullOrWhiteSpace(email)
            ? "CN=" + Escape(commonName)
            : "CN=" + Escape(commonName) + ", E=" + Escape(email);

        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marked critical, so a verifier that enforces key usage accepts this key only for
        // signatures and non-repudiation.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.4") }, critical: false));
        // Not a certificate authority, no path-length limit, and the extension is critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // The default start lies five minutes in the past, so a verifier whose clock runs slightly
        // behind still sees the certificate as valid. The default lifetime is 1095 days.
        var start = notBefore ?? DateTimeOffset.UtcNow.AddMinutes(-5);
        var end = start + (validity ?? TimeSpan.FromDays(365 * 3));
        using var generated = request.CreateSelfSigned(start, end);

        // Round-trip through an in-memory keyset so the key is usable for signing.
        var reloaded = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        return new SigningCertificate(reloaded);
    }

    private static string Escape(string value)
    {
        // Backslashes are escaped first so the ones added for commas and equals signs are not
        // doubled; for example "A,B" becomes "A\,B".
        return value.Replace("\\", "\\\\").Replace(",", "\\,").Replace("=", "\\=");
    }
}
