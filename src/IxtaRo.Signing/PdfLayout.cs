/*
 * Reads the newest revision of a PDF that uses classic cross-reference tables and collects what an
 * incremental update needs to add a signature widget. It gathers the trailer size, the catalog
 * reference and text, the chosen page's reference, dictionary text and media box, and the last
 * startxref offset. Parse decodes the bytes as Latin-1 so each character index equals a byte
 * offset. It finds the last startxref, walks the table chain through /Prev, then reads the catalog
 * and descends the page tree depth-first, counting leaf pages. Objects are cut at the next
 * "endobj", and dictionaries are extracted by bracket matching. Layouts it cannot amend throw
 * PdfSigningException.
 */
using System.Text;
using System.Text.RegularExpressions;
using IxtaRo.Domain.Documents;

namespace IxtaRo.Signing;

internal sealed partial class PdfLayout
{
    /// <summary>
    /// The /Size value from the newest trailer that has one.
    /// </summary>
    public required int Size { get; init; }
    public required (int Num, int Gen) Root { get; init; }
    public required (int Num, int Gen) Page { get; init; }
    public required string CatalogInner { get; init; }
    /// <summary>
    /// Parse always sets this from the page or its nearest ancestor, falling back to A4 portrait.
    /// </summary>
    public double[] MediaBox { get; init; } = new[] { 0.0, 0.0, PdfSize.A4PortraitPoints.Width, PdfSize.A4PortraitPoints.Height };
    /// <summary>
    /// Private init, so only Parse can supply the page text that PageInnerWithAnnots extends.
    /// </summary>
    private string PageInner { get; init; } = string.Empty;
    /// <summary>
    /// The byte offset that followed the last startxref keyword in the file.
    /// </summary>
    public required long PrevStartXref { get; init; }

    /// <summary>
    /// Returns the page dictionary's inner text with a reference to the widget object, always with
    /// generation 0. For example "/Annots [5 0 R]" with widget 12 becomes "/Annots [5 0 R 12 0 R]".
    /// A page without /Annots gets a new one-element array appended.
    /// </summary>
    public string PageInnerWithAnnots(int widgetNum)
    {
        var match = AnnotsArrayRegex().Match(PageInner);
        if (match.Success)
        {
            // Insert before the array's closing bracket.
            var closeIdx = match.Index + match.Length - 1;
            return PageInner[..closeIdx] + $" {widgetNum} 0 R" + PageInner[closeIdx..];
        }
        if (AnnotsIndirectRegex().IsMatch(PageInner))
            throw new PdfSigningException("This PDF stores its page annotations indirectly, which the signer does not yet amend. Save a copy in IxtaRo first.");
        return PageInner + $" /Annots [{widgetNum} 0 R]";
    }

    /// <summary>
    /// A pageNumber below 1 is treated as 1. Pages are counted in page-tree order, starting at 1.
    /// </summary>
    public static PdfLayout Parse(byte[] pdf, int pageNumber = 1)
    {
        var text = Encoding.Latin1.GetString(pdf);
        long start = FindLastStartXref(text);
        // An offset at or past the end of the file cannot point at a table, so it is rejected
        // before any parsing.
        if (start < 0 || start >= pdf.Length)
            throw new PdfSigningException("The PDF has no readable cross-reference offset.");

        var offsets = ParseXrefChain(text, (int)start, out var size, out var root);
        var catalog = DictInner(ReadObject(text, offsets, root));
        // This is a plain text search over the whole catalog dictionary, so a nested /AcroForm key
        // also triggers it.
        if (catalog.Contains("/AcroForm", StringComparison.Ordinal))
            throw new PdfSigningException("This PDF already contains form or signature fields; signing over it is not supported yet. Save a flattened copy first.");

        var pagesRef = FindRef(catalog, "/Pages") ?? throw new PdfSigningException("The PDF catalog has no page tree.");
        var counter = 0;
        // The counter is shared by reference across the whole walk. A4 portrait seeds the
        // inherited media box for a tree that never declares one.
        var page = ResolvePage(text, offsets, pagesRef, Math.Max(1, pageNumber), ref counter, new[] { 0.0, 0.0, PdfSize.A4PortraitPoints.Width, PdfSize.A4PortraitPoints.Height }, 0)
            ?? throw new PdfSigningException("The requested page could not be found for signing.");

        return new PdfLayout
        {
            Size = size,
            Root = root,
            Page = page.Ref,
            CatalogInner = catalog,
            PageInner = page.Inner,
            MediaBox = page.MediaBox,
            PrevStartXref = start,
        };
    }

    /// <summary>
    /// Depth-first search for the target-th leaf page, returning its reference, inner text and
    /// effective media box. A node's own /MediaBox overrides the one inherited from its ancestors.
    /// </summary>
    private static ((int, int) Ref, string Inner, double[] MediaBox)? ResolvePage(string text, Dictionary<int, long> offsets, (int, int) node, int target, ref int counter, double[] inheritedMediaBox, int depth)
    {
        // Bounds the recursion, including for a tree whose /Kids loop back on themselves.
        if (depth > 50)
            throw new PdfSigningException("The PDF page tree is nested too deeply to sign.");

        var inner = DictInner(ReadObject(text, offsets, node));
        var mediaBox = ParseMediaBox(inner) ?? inheritedMediaBox;
        // The node's own /Type, not one of a dictionary nested in it, such as a transparency group.
        var typeMatch = TypeRegex().Matches(inner).FirstOrDefault(m => m.Groups[1].Value is "Page" or "Pages");
        // A node typed neither Page nor Pages is treated as an intermediate node, and its /Kids
        // are walked.
        if (typeMatch is { Success: true } && typeMatch.Groups[1].Value == "Page")
        {
            counter++;
            // A non-target page returns null so the caller moves on to the next kid. For a target
            // of 3, a first subtree holding two pages leaves the counter at 2, and the next leaf
            // reaches 3.
            return counter == target ? (node, inner, mediaBox) : null;
        }

        foreach (var kid in KidRefs(inner))
        {
            if (ResolvePage(text, offsets, kid, target, ref counter, mediaBox, depth + 1) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Only a direct array of four numbers is read. An indirect reference yields null, so the
    /// inherited box is used. The invariant culture keeps "." as the decimal separator whatever the
    /// locale.
    /// </summary>
    private static double[]? ParseMediaBox(string dict)
    {
        var match = MediaBoxRegex().Match(dict);
        if (!match.Success)
            return null;
        return new[]
        {
            double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(match.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private static IEnumerable<(int, int)> KidRefs(string dict)
    {
        // The non-greedy match stops at the first ']' after /Kids, and each "num gen R" pair
        // inside it becomes one reference.
        var kids = Regex.Match(dict, @"/Kids\s*\[(.*?)\]", RegexOptions.Singleline);
        if (!kids.Success)
            yield break;
        foreach (Match m in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+(\d+)\s+R"))
            yield return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    private static long FindLastStartXref(string text)
    {
        // The last occurrence is used so that the newest incremental update wins, and the first
        // digit run after it is the offset.
        var idx = text.LastIndexOf("startxref", StringComparison.Ordinal);
        if (idx < 0)
            return -1;
        var match = DigitsRegex().Match(text, idx);
        return match.Success ? long.Parse(match.Value) : -1;
    }

    /// <summary>
    /// Walks from the newest table back through /Prev links. Object offsets, /Size and /Root are
    /// each taken from the newest section that defines them, and free entries are ignored.
    /// </summary>
    private static Dictionary<int, long> ParseXrefChain(string text, int start, out int size, out (int, int) root)
    {
        var offsets = new Dictionary<int, long>();
        size = 0;
        root = (0, 0);
        var foundRoot = false;
        var foundSize = false;

        var cursor = start;
        var hops = 0;
        // The cap of 100 sections also ends a chain whose /Prev links form a loop.
        while (cursor is { } c and >= 0 && hops++ < 100)
        {
            var i = c;
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;
            // Any offset that does not lead to the "xref" keyword is assumed to be a
            // cross-reference stream.
            if (i + 4 > text.Length || text.Substring(i, 4) != "xref")
                throw new PdfSigningException("This PDF uses a cross-reference stream, which the signer does not yet support. Save a copy in IxtaRo (which writes a classic table) and sign that.");
            i += 4;

            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i + 7 <= text.Length && text.Substring(i, 7) == "trailer")
                {
                    i += 7;
                    break;
                }
                var sub = SubsectionRegex().Match(text, i);
                // Match(text, i) searches forward, so the Index check makes sure the header starts
                // exactly at the cursor. The header "10 2" numbers the next two entries 10 and 11.
                if (!sub.Success || sub.Index != i)
                    throw new PdfSigningException("The cross-reference table could not be parsed.");
                var first = int.Parse(sub.Groups[1].Value);
                var count = int.Parse(sub.Groups[2].Value);
                i = sub.Index + sub.Length;
                for (var k = 0; k < count; k++)
                {
                    while (i < text.Length && char.IsWhiteSpace(text[i]))
                        i++;
                    var entry = EntryRegex().Match(text, i);
                    if (!entry.Success || entry.Index != i)
                        throw new PdfSigningException("A cross-reference entry could not be parsed.");
                    var num = first + k;
                    var offset = long.Parse(entry.Groups[1].Value);
                    // A number already recorded came from a newer section, so older offsets never
                    // overwrite it.
                    if (entry.Groups[3].Value == "n" && !offsets.ContainsKey(num))
                        offsets[num] = offset;
                    i = entry.Index + entry.Length;
                }
            }

            // The trailer dictionary is the first "<<" after the "trailer" keyword.
            var dict = DictInnerAt(text, i);
            if (!foundSize && FindInt(dict, "/Size") is { } trailerSize)
            {
                size = trailerSize;
                foundSize = true;
            }
            if (!foundRoot && FindRef(dict, "/Root") is { } r)
            {
                root = r;
                foundRoot = true;
            }
            // A trailer without /Prev yields -1, which ends the loop.
            cursor = FindInt(dict, "/Prev") ?? -1;
        }

        if (!foundRoot || !foundSize)
            throw new PdfSigningException("The PDF trailer is missing /Root or /Size.");
        return offsets;
    }

    /// <summary>
    /// Looks up the object by number only. It returns text from the offset up to the first "endobj"
    /// after it, including the "N G obj" header.
    /// </summary>
    private static string ReadObject(string text, Dictionary<int, long> offsets, (int, int) reference)
    {
        if (!offsets.TryGetValue(reference.Item1, out var offset) || offset < 0 || offset >= text.Length)
            throw new PdfSigningException($"Object {reference.Item1} could not be located.");
        var end = text.IndexOf("endobj", (int)offset, StringComparison.Ordinal);
        if (end < 0)
            throw new PdfSigningException($"Object {reference.Item1} is not terminated.");
        return text.Substring((int)offset, end - (int)offset);
    }

    private static string DictInner(string raw)
    {
        var open = raw.IndexOf("<<", StringComparison.Ordinal);
        if (open < 0)
            throw new PdfSigningException("A PDF object had no dictionary.");
        return DictInnerAt(raw, open);
    }

    /// <summary>
    /// Returns the text strictly between the first "&lt;&lt;" at or after from and its matching
    /// "&gt;&gt;". For "&lt;&lt; /A &lt;&lt; /B 1 &gt;&gt; /C (x&gt;&gt;) &gt;&gt;" it returns " /A
    /// &lt;&lt; /B 1 &gt;&gt; /C (x&gt;&gt;) ". Nested dictionaries raise the depth, literal
    /// strings are skipped whole, and a single '&lt;' starts a hex string that runs to the next
    /// '&gt;'.
    /// </summary>
    private static string DictInnerAt(string s, int from)
    {
        var open = s.IndexOf("<<", from, StringComparison.Ordinal);
        if (open < 0)
            throw new PdfSigningException("A PDF dictionary was expected but not found.");
        var depth = 1;
        var i = open + 2;
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch == '(')
            {
                i = SkipLiteralString(s, i);
            }
            else if (ch == '<' && i + 1 < s.Length && s[i + 1] == '<')
            {
                depth++;
                i += 2;
            }
            else if (ch == '<')
            {
                var gt = s.IndexOf('>', i);
                i = gt < 0 ? s.Length : gt + 1;
            }
            else if (ch == '>' && i + 1 < s.Length && s[i + 1] == '>')
            {
                depth--;
                i += 2;
                if (depth == 0)
                    return s.Substring(open + 2, i - 2 - (open + 2));
            }
            else
            {
                i++;
            }
        }
        throw new PdfSigningException("A PDF dictionary was not closed.");
    }

    /// <summary>
    /// Called with i on the opening '('. A backslash skips the character after it, so "\)" does not
    /// close the string, and balanced inner parentheses are tracked. Returns the index after the
    /// closing ')', or the end of s if the string never closes.
    /// </summary>
    private static int SkipLiteralString(string s, int i)
    {
        var depth = 0;
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch == '\\')
            {
                i += 2;
                continue;
            }
            if (ch == '(')
                depth++;
            else if (ch == ')')
            {
                depth--;
                if (depth == 0)
                    return i + 1;
            }
            i++;
        }
        return i;
    }

    private static (int, int)? FindRef(string dict, string key)
    {
        // Takes the first match anywhere in the text, nested dictionaries included. "/Pages 3 0 R"
        // gives (3, 0).
        var match = Regex.Match(dict, Regex.Escape(key) + @"\s+(\d+)\s+(\d+)\s+R");
        return match.Success ? (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : null;
    }

    private static int? FindInt(string dict, string key)
    {
        // Takes the first run of digits after the key, so a negative or fractional value is not
        // read as such.
        var match = Regex.Match(dict, Regex.Escape(key) + @"\s+(\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    [GeneratedRegex(@"\d+")] private static partial Regex DigitsRegex();
    [GeneratedRegex(@"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]")] private static partial Regex MediaBoxRegex();
    /// <summary>
    /// A subsection header is "first count" followed by a line break.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+(\d+)\s*[\r\n]")] private static partial Regex SubsectionRegex();
    /// <summary>
    /// A table entry is a 10-digit offset, a 5-digit generation, and n for in use or f for free.
    /// </summary>
    [GeneratedRegex(@"(\d{10})\s(\d{5})\s([nf])")] private static partial Regex EntryRegex();
    [GeneratedRegex(@"/Type\s*/(\w+)")] private static partial Regex TypeRegex();
    /// <summary>
    /// Matches only an array with no nested brackets.
    /// </summary>
    [GeneratedRegex(@"/Annots\s*\[[^\]]*\]")] private static partial Regex AnnotsArrayRegex();
    [GeneratedRegex(@"/Annots\s+\d+\s+\d+\s+R")] private static partial Regex AnnotsIndirectRegex();
}
