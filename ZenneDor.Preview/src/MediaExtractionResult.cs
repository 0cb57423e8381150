namespace ZenneDor.Preview;

/// <summary>Папка, куда легли файлы (null, когда медиа нет), и их число.</summary>
public sealed record MediaExtractionResult(string? OutputDirectory, int FileCount);
