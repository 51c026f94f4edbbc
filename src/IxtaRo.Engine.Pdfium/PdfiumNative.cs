/*
 * Holds named PDFium constants for error codes, render flags and annotation subtypes, plus two
 * helpers that turn PDFium UTF-16 text into .NET strings. ReadUtf16 uses a two-call pattern: a
 * probe call gets the byte length, then a second call fills an unmanaged buffer that is freed
 * afterwards.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IxtaRo.Engine.Pdfium;

internal static class PdfiumNative
{
    public const long ErrSuccess = 0;
    public const long ErrUnknown = 1;
    public const long ErrFile = 2;
    public const long ErrFormat = 3;
    public const long ErrPassword = 4;
    public const long ErrSecurity = 5;
    public const long ErrPage = 6;

    public const int RenderAnnotations = 0x01;
    public const int RenderLcdText = 0x02;
    public const int RenderGrayscale = 0x08;
    public const int RenderPrinting = 0x0800;

    public const int SubtypeText = 1;
    public const int SubtypeFreeText = 3;
    public const int SubtypeSquare = 5;
    public const int SubtypeHighlight = 9;
    public const int SubtypeStamp = 13;
    public const int SubtypeInk = 15;

    /// <summary>
    /// fill takes a buffer and its size in bytes, and returns the number of bytes needed, including
    /// the two-byte terminator. The first call passes a null buffer, and a result of 2 or less
    /// means there are no characters.
    /// </summary>
    public static string ReadUtf16(Func<nint, ulong, ulong> fill)
    {
        var required = fill(nint.Zero, 0);
        if (required <= 2)
        {
            return string.Empty;
        }

        // For "Hi", required is 6 bytes, which is 3 code units; 2 of them are kept as characters.
        var buffer = Marshal.AllocHGlobal((int)required);
        try
        {
            fill(buffer, required);

            // The byte count is converted to UTF-16 code units, dropping the terminator.
            return Marshal.PtrToStringUni(buffer, (int)(required / 2) - 1) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Only the first count code units are read, and a count larger than the span makes the slice
    /// throw. Trailing NUL characters are trimmed from the result.
    /// </summary>
    public static string DecodeUtf16(ReadOnlySpan<ushort> codeUnits, int count)
    {
        if (count <= 0)
        {
            return string.Empty;
        }

        var bytes = MemoryMarshal.AsBytes(codeUnits[..count]);
        return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
    }
}
