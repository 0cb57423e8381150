using ZenneDor.Core;
using SkiaSharp;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// How the thumbnail is generated.
/// </summary>
public enum PptxThumbMode { Auto, Slide1, Slide2, Custom }
