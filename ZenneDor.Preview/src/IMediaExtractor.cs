/*
 * Contracts for copying media embedded in a source file into an output directory, plus an internal
 * extension and media-prefix pair.
 */
namespace ZenneDor.Preview;

public interface IMediaExtractor
{
    bool Supports(string sourcePath);

    Task<MediaExtractionResult> ExtractEmbeddedMediaAsync(
        string sourcePath,
        string outputDirectory,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Internal resolver used by the extractor for Office package relationship paths.
/// </summary>
internal interface IMediaPathResolver
{
    string Extension { get; }
    string MediaPrefix { get; }
}
