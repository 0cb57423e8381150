/*
 * What every decoder, slide renderer and placeholder hands back: the PNG bytes with their pixel
 * size, and the document's page or slide count where the source has pages.
 */
namespace ZenneDor.Preview.Decoding;

/// <summary>PNG превью и его размеры; <c>PageCount</c> — null, когда страниц нет или она одна.</summary>
public sealed record DecodeResult(byte[] PngBytes, int Width, int Height, int? PageCount = null);
