/*
 * Helpers shared by the tests: a fresh temporary folder per call, a PDF writer built by hand with
 * a classic cross-reference table, a process runner returning combined output, a PDFium render
 * saved as a PPM image, and a check that a signed PDF's detached CMS signature verifies over its
 * /ByteRange spans.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using IxtaRo.Domain.Documents;
using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Pdfium;

namespace IxtaRo.Tests;

/// <summary>Writes small one-font PDFs with a classic cross-reference table, one text line a page.</summary>
internal static class TestPdf
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixtaro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string path, params (double Width, double Height, string Text)[] pages)
    {
        // Objects are numbered from 1 by list position: catalog, page tree and font take 1 to 3,
        // then page i gets 4 + 2i and its content stream 5 + 2i, so two pages give kids 4 and 6
        // and contents 5 and 7.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (var i = 0; i < pages.Length; i++)
        {
            var (width, height, text) = pages[i];
            // The text starts 72 points from the left edge and 100 points below the top.
            var content = $"BT /F1 24 Tf 72 {height - 100} Td ({text}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Offsets are counted in characters, and Latin-1 writes one byte per character, so
            // they match byte offsets in the file.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // One subsection starting at object 0, whose free entry heads the list; each entry is
        // exactly 20 bytes long.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // /Size counts object 0 as well, and startxref points at the xref keyword.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }

    public static string Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output and standard error come back as one string, in that order.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>Draws one line of text into an image file (a PPM), rendered by PDFium.</summary>
    public static async Task<string> DrawTextImage(string folder, string name, string text)
    {
        var pdf = Write(Path.Combine(folder, name + ".pdf"), (400, 150, text));
        await using var session = await new PdfiumPdfEngine().OpenAsync(new PdfOpenRequest(pdf));
        var render = await session.Renderer.RenderPageAsync(new PdfRenderRequest(1, 1, PageRotation.None, 216));
        var path = Path.Combine(folder, name + ".ppm");
        await using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"P6\n{render.Width} {render.Height}\n255\n"));
        for (var i = 0; i < render.BgraPixels.Length; i += 4)
        {
            // PDFium's BGRA pixels are reordered to RGB and alpha is dropped, since binary PPM
            // stores three bytes a pixel.
            file.Write([render.BgraPixels[i + 2], render.BgraPixels[i + 1], render.BgraPixels[i]]);
        }
        return path;
    }

    /// <summary>The signer of a signed PDF whose detached CMS signature verifies over its byte ranges; throws otherwise.</summary>
    public static X509Certificate2 VerifiedSigner(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var text = Encoding.Latin1.GetString(bytes);
        var range = Regex.Match(text, @"/ByteRange \[(\d+) (\d+) (\d+) (\d+)\]").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The second span must end at the end of the file, so no bytes lie past the signed ranges.
        if (bytes.Length != range[2] + range[3]) throw new InvalidDataException("The byte ranges do not cover the file.");
        var cms = new SignedCms(new ContentInfo([.. bytes[range[0]..range[1]], .. bytes[range[2]..]]), detached: true);
        // The gap between the spans holds the hex /Contents string; the +1 and -1 strip its angle
        // brackets.
        var contents = Convert.FromHexString(text[(range[1] + 1)..(range[2] - 1)]);
        // The hex string can carry trailing zero padding, so the length of the first encoded ASN.1
        // element trims it to the actual CMS bytes.
        AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out var derLength);
        cms.Decode(contents[..derLength]);
        // Only the signature itself is checked and no certificate chain is built, so self-signed
        // test certificates pass.
        cms.CheckSignature(verifySignatureOnly: true);
        return cms.SignerInfos[0].Certificate!;
    }
}
