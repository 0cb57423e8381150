/*
 * Tools a user can choose while editing an image.
 */
using SkiaSharp;

namespace ZenneDor.Preview;

public enum ImageEditTool
{
    Select,
    Dimension,
    Crop,
    Arrow,
    Line,
    Freehand,
    Text,
    Blur,
    Redact,
    Frame
}
