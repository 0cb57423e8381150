/*
 * Contract that TextDocumentDecoder implements: a kind-and-path check, then asynchronous decoding
 * bounded by maxDimension.
 */
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>Turns a non-Shell source file into a thumbnail pixmap.</summary>
public interface IFileDecoder
{
    bool CanDecode(FileKind kind, string path);
    Task<DecodeResult> DecodeAsync(string path, int maxDimension, CancellationToken ct);
}
