/*
 * Annotation record for image edits that can be shifted by an offset.
 */
using SkiaSharp;

namespace ZenneDor.Preview;

public sealed record ImageAnnotation(ImageEditTool Tool, SKPoint[] Points, SKColor Color, float Thickness = 2, string Text = "… мм", float FontSize = 28)
{
    /// <summary>
    /// Returns a copy with every point offset by (x, y).
    /// </summary>
    public ImageAnnotation Move(float x, float y) => this with { Points = Points.Select(p => new SKPoint(p.X + x, p.Y + y)).ToArray() };
}
