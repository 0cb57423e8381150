/*
 * Offset math for panning and zooming an image inside a viewport.
 */
namespace ZenneDor.App;

internal static class PreviewZoom
{
    public static bool CanPan(double imageWidth, double imageHeight, double scale,
        double viewportWidth, double viewportHeight) =>
        imageWidth > 0 && imageHeight > 0 && scale > 0 && double.IsFinite(scale) &&
        viewportWidth > 0 && viewportHeight > 0 &&
        (imageWidth * scale > viewportWidth + .5 || imageHeight * scale > viewportHeight + .5);

    /// <summary>
    /// Holds the image point under the cursor fixed: with cursor 100, offset 0 and scale going from
    /// 1 to 2, the result is -100.
    /// </summary>
    public static double AnchorOffset(double cursor, double offset, double oldScale, double newScale)
        => cursor - ((cursor - offset) * newScale / oldScale);

    /// <summary>
    /// A smaller image is centred, and a larger one is clamped so no gap shows at either edge.
    /// </summary>
    public static double KeepVisible(double offset, double imageSize, double viewportSize)
        => imageSize <= viewportSize
            ? (viewportSize - imageSize) / 2
            : Math.Clamp(offset, viewportSize - imageSize, 0);
}
