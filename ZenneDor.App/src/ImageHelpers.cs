/*
 * Decodes PNG bytes by copying them into an in-memory stream and passing that stream to a
 * BitmapImage.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace ZenneDor.App;

public static class ImageHelpers
{
    /// <summary>Decodes PNG bytes into a bitmap; returns null when decoding fails.</summary>
    public static async Task<BitmapImage?> FromPngAsync(byte[] png)
    {
        // Any exception is logged and turned into null.
        try
        {
            var image = new BitmapImage();
            using var stream = new InMemoryRandomAccessStream();
            // The writer is disposed after StoreAsync, so the bytes are committed before the image
            // reads the stream.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
            }
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception ex) { App.Log($"FromPngAsync: {ex.Message}"); return null; }
    }
}
