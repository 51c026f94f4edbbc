namespace IxtaRo.Domain.Signatures;

public sealed record CertificateSignatureRequest(int PageNumber);

public enum SignatureValidationStatus
{
    Unknown,
    Valid,
    Invalid,
}
