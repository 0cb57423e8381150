/*
 * Reads an image's displayed pixel size without decoding pixels, and converts pixels to
 * millimetres at a given ppi.
 */
using ImageMagick;

namespace ZenneDor.Preview;

public sealed record PrintSize(int PixelWidth, int PixelHeight)
{
    /// <summary>
    /// For example, 3000 px at 300 ppi gives 3000 × 25.4 / 300 = 254 mm.
    /// </summary>
    public double WidthMm(int ppi) => PixelWidth * 25.4 / ppi;
    public double HeightMm(int ppi) => PixelHeight * 25.4 / ppi;
    public static PrintSize Read(string path)
    {
        using var image = new MagickImage();
        image.Ping(path);
        // These four orientations turn the image by 90 degrees, so width and height are swapped.
        return image.Orientation is OrientationType.LeftTop or OrientationType.RightTop or OrientationType.RightBottom or OrientationType.LeftBottom
            ? new((int)image.Height, (int)image.Width) : new((int)image.Width, (int)image.Height);
    }
}
