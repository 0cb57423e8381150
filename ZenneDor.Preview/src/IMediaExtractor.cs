/*
 * Contracts for copying media embedded in a source file into an output directory, plus an internal
 * extension and media-prefix pair and the one pair for each Office package kind.
 */
namespace ZenneDor.Preview;

/// <summary>Папка, куда легли файлы (null, когда медиа нет), и их число.</summary>
public sealed record MediaExtractionResult(string? OutputDirectory, int FileCount);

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

internal sealed class PptxMediaPathResolver : IMediaPathResolver { public string Extension => ".pptx"; public string MediaPrefix => "ppt/media/"; }
internal sealed class DocxMediaPathResolver : IMediaPathResolver { public string Extension => ".docx"; public string MediaPrefix => "word/media/"; }
internal sealed class XlsxMediaPathResolver : IMediaPathResolver { public string Extension => ".xlsx"; public string MediaPrefix => "xl/media/"; }
