/*
 * Geometry for the image viewer: where the header sits, how far a zoomed image may pan and what
 * window size fits an image on screen.
 */
namespace ZenneDor.Core;

public static class ReferenceLayout
{
    public static double HeaderTop(double visibleImageTop, double headerHeight) => Math.Max(0, visibleImageTop - headerHeight);
    public static (double X, double Y) ClampPan(double viewportWidth, double viewportHeight, double fittedWidth, double fittedHeight, double zoom, double x, double y)
    {
        var currentX = (viewportWidth - fittedWidth) / 2 * zoom;
        var currentY = (viewportHeight - fittedHeight) / 2 * zoom;
        var minVisibleX = Math.Min(32, Math.Min(viewportWidth, fittedWidth * zoom));
        var minVisibleY = Math.Min(32, Math.Min(viewportHeight, fittedHeight * zoom));
        // Keeps at least 32 pixels of the image, or less if image or viewport is smaller, inside
        // the viewport. For example, viewport 800, fitted 400 and zoom 2 give currentX 400 and
        // allow x from -1168 to 368.
        return (Math.Clamp(x, minVisibleX - currentX - fittedWidth * zoom, viewportWidth - minVisibleX - currentX),
            Math.Clamp(y, minVisibleY - currentY - fittedHeight * zoom, viewportHeight - minVisibleY - currentY));
    }
    public static (int Width, int Height) FitWindow(int imageWidth, int imageHeight, double currentClientWidth, int availableWidth, int availableHeight, int borderWidth, int borderHeight, double headerHeight)
    {
        var screenWidth = Math.Max(1, availableWidth - borderWidth);
        var screenHeight = Math.Max(1d, availableHeight - borderHeight - headerHeight);
        var aspect = (double)imageWidth / imageHeight;
        var width = Math.Clamp(currentClientWidth, 1, screenWidth);
        var height = width / aspect;
        // Width follows the current client width capped by the screen; if the height that follows
        // is too tall, height is capped and width is recomputed from the aspect ratio.
        if (height > screenHeight)
        {
            height = screenHeight;
            width = height * aspect;
        }
        return (Math.Clamp((int)Math.Round(width) + borderWidth, 1, availableWidth), Math.Clamp((int)Math.Round(height + headerHeight) + borderHeight, 1, availableHeight));
    }
}
