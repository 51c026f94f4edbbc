/*
 * Decodes an image file into an Avalonia bitmap and also copies its pixels into a 4-byte-per-pixel
 * buffer for the PDF payload. An image with no pixels, or any failure at all, gives null.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using IxtaRo.Domain.Annotations;

namespace IxtaRo.App.Rendering;

public static class ImageLoader
{
    public static (Bitmap Bitmap, PdfImagePayload Payload)? TryLoad(string path)
    {
        try
        {
            var bitmap = new Bitmap(path);
            var size = bitmap.PixelSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }

            // A 100x50 image gives 400-byte rows and a 20000-byte buffer.
            var rowBytes = size.Width * 4;
            var pixels = new byte[rowBytes * size.Height];
            // Pinning keeps the buffer's address fixed while native code copies into it.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                bitmap.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), handle.AddrOfPinnedObject(), pixels.Length, rowBytes);
            }
            finally
            {
                handle.Free();
            }

            return (bitmap, new PdfImagePayload(pixels, size.Width, size.Height));
        }
        catch
        {
            return null;
        }
    }
}
