using System.Globalization;
using System.Text;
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

/// <summary>
/// Signs a PDF with a detached CMS signature. The original bytes stay as they are: an incremental update
/// adds the signature dictionary, its widget on the chosen page, the /AcroForm of the catalog and a classic
/// cross-reference section that points back to the previous one.
/// </summary>
public static class PdfSigner
{
    /// <summary>Room kept in /Contents for the DER-encoded signature.</summary>
    private const int ContentsBytes = 8192;
    private const double BoxWidth = 200;
    private const double BoxHeight = 60;
    private const double Margin = 36;
    private const string RangePlaceholder = "0000000000";

    public static SignResult Sign(string sourcePath, string destinationPath, SigningCertificate certificate, PdfSignRequest request)
    {
        try
        {
            var signed = Sign(File.ReadAllBytes(sourcePath), certificate, request);
            File.WriteAllBytes(destinationPath, signed);
            return SignResult.Ok("Signed and saved as " + Path.GetFileName(destinationPath) + ".");
        }
        catch (PdfSigningException ex)
        {
            return SignResult.Fail(ex.Message);
        }
    }

    public static byte[] Sign(byte[] pdf, SigningCertificate certificate, PdfSignRequest request)
    {
        if (!certificate.Certificate.HasPrivateKey)
            throw new PdfSigningException("The certificate has no private key to sign with.");
        var layout = PdfLayout.Parse(pdf, request.Visible?.PageNumber ?? 1);
        var time = request.SigningTime ?? DateTimeOffset.UtcNow;
        var name = request.SignerName ?? certificate.SubjectName;
        int sigNum = layout.Size, widgetNum = sigNum + 1, appearanceNum = sigNum + 2;
        var box = request.Visible is { } visible ? BoxIn(layout.MediaBox, visible.Position) : new double[4];

        var sig = new StringBuilder("<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached");
        sig.Append($" /ByteRange [0 {RangePlaceholder} {RangePlaceholder} {RangePlaceholder}]");
        sig.Append(" /Contents <").Append('0', ContentsBytes * 2).Append('>');
        sig.Append(" /M ").Append(PdfString($"D:{time.UtcDateTime:yyyyMMddHHmmss}+00'00'"));
        foreach (var (key, value) in new[] { ("/Name", name), ("/Reason", request.Reason), ("/Location", request.Location), ("/ContactInfo", request.ContactInfo) })
        {
            if (!string.IsNullOrWhiteSpace(value))
                sig.Append(' ').Append(key).Append(' ').Append(PdfString(value));
        }
        sig.Append(" >>");

        var objects = new List<(int Num, int Gen, string Body)>
        {
            (sigNum, 0, sig.ToString()),
            (widgetNum, 0, $"<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signature{sigNum}) /V {sigNum} 0 R /F 132 /P {layout.Page.Num} {layout.Page.Gen} R /Rect [{Numbers(box)}]"
                + (request.Visible is null ? "" : $" /AP << /N {appearanceNum} 0 R >>") + " >>"),
            (layout.Root.Num, layout.Root.Gen, $"<<{layout.CatalogInner} /AcroForm << /Fields [{widgetNum} 0 R] /SigFlags 3 >> >>"),
            (layout.Page.Num, layout.Page.Gen, $"<<{layout.PageInnerWithAnnots(widgetNum)}>>"),
        };
        if (request.Visible is not null)
            objects.Add((appearanceNum, 0, Appearance(box[2] - box[0], box[3] - box[1], name, time)));

        var update = new StringBuilder(pdf.Length > 0 && pdf[^1] is (byte)'\n' or (byte)'\r' ? "" : "\n");
        var offsets = new Dictionary<int, long>();
        foreach (var (num, gen, body) in objects)
        {
            offsets[num] = pdf.Length + update.Length;
            update.Append($"{num} {gen} obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length + update.Length;
        update.Append("xref\n");
        foreach (var (num, gen, _) in objects.OrderBy(o => o.Num))
            update.Append($"{num} 1\n{offsets[num]:D10} {gen:D5} n \n");
        update.Append($"trailer\n<< /Size {Math.Max(layout.Size, objects.Max(o => o.Num) + 1)} /Root {layout.Root.Num} {layout.Root.Gen} R /Prev {layout.PrevStartXref} >>\nstartxref\n{xref}\n%%EOF\n");

        var output = new byte[pdf.Length + update.Length];
        pdf.CopyTo(output, 0);
        Encoding.Latin1.GetBytes(update.ToString(), output.AsSpan(pdf.Length));

        // The byte range covers everything but the /Contents hex string, brackets included.
        var updateText = update.ToString();
        var contentsStart = pdf.Length + updateText.IndexOf("/Contents <", StringComparison.Ordinal) + "/Contents ".Length;
        var contentsEnd = contentsStart + ContentsBytes * 2 + 2;
        var rangeAt = pdf.Length + updateText.IndexOf("/ByteRange [0 ", StringComparison.Ordinal) + "/ByteRange [0 ".Length;
        Encoding.Latin1.GetBytes($"{contentsStart:D10} {contentsEnd:D10} {output.Length - contentsEnd:D10}", output.AsSpan(rangeAt));

        var signedBytes = new byte[contentsStart + output.Length - contentsEnd];
        output.AsSpan(0, contentsStart).CopyTo(signedBytes);
        output.AsSpan(contentsEnd).CopyTo(signedBytes.AsSpan(contentsStart));
        var cms = new SignedCms(new ContentInfo(signedBytes), detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate.Certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(time.UtcDateTime));
        try
        {
            cms.ComputeSignature(signer);
        }
        catch (CryptographicException ex)
        {
            throw new PdfSigningException("The certificate could not sign: " + ex.Message);
        }
        var der = cms.Encode();
        if (der.Length > ContentsBytes)
            throw new PdfSigningException("The signature is larger than the space kept for it in the PDF.");
        Encoding.Latin1.GetBytes(Convert.ToHexString(der), output.AsSpan(contentsStart + 1));
        return output;
    }

    /// <summary>The signature box in the chosen corner of the media box, as [left bottom right top].</summary>
    private static double[] BoxIn(double[] mediaBox, SignaturePosition position)
    {
        var left = position is SignaturePosition.BottomLeft or SignaturePosition.TopLeft ? mediaBox[0] + Margin : mediaBox[2] - Margin - BoxWidth;
        var bottom = position is SignaturePosition.BottomLeft or SignaturePosition.BottomRight ? mediaBox[1] + Margin : mediaBox[3] - Margin - BoxHeight;
        return [left, bottom, left + BoxWidth, bottom + BoxHeight];
    }

    private static string Appearance(double width, double height, string name, DateTimeOffset time)
    {
        var content = $"0.13 0.79 0.82 RG 1 w 0.5 0.5 {Numbers([width - 1, height - 1])} re S BT /Helv 9 Tf 0.1 0.1 0.1 rg 8 {Numbers([height - 18])} Td (Digitally signed by) Tj 0 -14 Td {LatinString(name)} Tj 0 -14 Td ({time.UtcDateTime:yyyy-MM-dd HH:mm} UTC) Tj ET";
        return $"<< /Type /XObject /Subtype /Form /BBox [0 0 {Numbers([width, height])}] /Resources << /Font << /Helv << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> >> >> /Length {content.Length} >>\nstream\n{content}\nendstream";
    }

    private static string Numbers(double[] values) => string.Join(' ', values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));

    /// <summary>A literal string for printable ASCII, else UTF-16BE with its byte order mark.</summary>
    private static string PdfString(string value)
        => value.All(c => c is >= ' ' and <= '~')
            ? LatinString(value)
            : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(value)) + ">";

    /// <summary>A literal string for a WinAnsi font; characters it lacks become '?'.</summary>
    private static string LatinString(string value)
        => "(" + string.Concat(value.Select(c => c > 'ÿ' || c < ' ' ? "?" : c is '(' or ')' or '\\' ? "\\" + c : c.ToString())) + ")";
}
