/*
 * Process-wide map from id to bitmap; adding an id again replaces the bitmap it held.
 */
using Avalonia.Media.Imaging;

namespace IxtaRo.App.Rendering;

public static class ImageStampStore
{
    private static readonly Dictionary<Guid, Bitmap> Images = new();

    public static void Add(Guid id, Bitmap bitmap) => Images[id] = bitmap;

    public static bool TryGet(Guid id, out Bitmap? bitmap) => Images.TryGetValue(id, out bitmap);
}
