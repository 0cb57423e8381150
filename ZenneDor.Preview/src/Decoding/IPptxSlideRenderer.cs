namespace ZenneDor.Preview.Decoding;

/// <summary>
/// Renders one PPTX slide to an image.
/// </summary>
public interface IPptxSlideRenderer
{
    /// <summary>Whether the backend is usable on this machine.</summary>
    bool IsAvailable { get; }

    /// <summary>Distinguishes renderer variants in the on-disk thumbnail cache key.</summary>
    string CacheIdentity { get; }

    /// <param name="slideNumber">1-based.</param>
    Task<DecodeResult> RenderAsync(string path, int slideNumber, int maxDimension, CancellationToken ct);
}
