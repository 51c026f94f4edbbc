using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using IxtaRo.Engine.Abstractions;

namespace IxtaRo.App.Rendering;

public static class PdfBitmapFactory
{
    /// <summary>
    /// Copies the engine's owned BGRA surface into a fresh Avalonia bitmap. The copy happens
    /// at the FFI boundary; the bitmap is safe to keep after the native surface is released.
    /// </summary>
    public static WriteableBitmap FromRenderResult(PdfRenderResult result)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(result.Width, result.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);

        using var frame = bitmap.Lock();
        // Source rows are tightly packed, so a width of 300 gives 1200 bytes per row. The locked
        // frame may pad its rows, for example to 1216.
        var sourceStride = result.Width * 4;
        var destinationStride = frame.RowBytes;
        // Equal strides allow one bulk copy. Otherwise each row is copied to its own offset so
        // padding never shifts later rows.
        if (sourceStride == destinationStride)
        {
            Marshal.Copy(result.BgraPixels, 0, frame.Address, result.BgraPixels.Length);
        }
        else
        {
            for (var row = 0; row < result.Height; row++)
            {
                Marshal.Copy(result.BgraPixels, row * sourceStride, frame.Address + (row * destinationStride), sourceStride);
            }
        }

        return bitmap;
    }
}
