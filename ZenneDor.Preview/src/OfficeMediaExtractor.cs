/*
 * Copies the media entries of an Office zip package into a new output folder, keeping every
 * written path inside it. The first resolver whose extension matches the source file picks the
 * package prefix to read from. Matching entries are collected and validated before anything
 * touches the disk. They are then written into a hidden staging folder beside the destination and
 * moved into place in one step. If the desired folder name is taken, a numbered name is used
 * instead, and the staging folder is removed whenever the move does not happen.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace ZenneDor.Preview;

public sealed class OfficeMediaExtractor : IMediaExtractor
{
    private static readonly IMediaPathResolver[] Resolvers = [new PptxMediaPathResolver(), new DocxMediaPathResolver(), new XlsxMediaPathResolver()];
    /// <summary>
    /// Compares the extensions without regard to case; with no match it returns null, which
    /// Supports reports as false and extraction turns into NotSupportedException.
    /// </summary>
    private static IMediaPathResolver? Resolve(string path) => Resolvers.FirstOrDefault(r => r.Extension.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));
    public bool Supports(string sourcePath) => Resolve(sourcePath) is not null;
    public Task<MediaExtractionResult> ExtractEmbeddedMediaAsync(string sourcePath, string outputDirectory, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolver = Resolve(sourcePath) ?? throw new NotSupportedException("Unsupported Office document format.");
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(source, ZipArchiveMode.Read);
        // Names are deduplicated without regard to case because two entries differing only in case
        // would map to the same file on a case-insensitive disk, where CreateNew would fail
        // halfway through.
        var files = new List<(ZipArchiveEntry Entry, string Relative)>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The prefix match is ordinal and case-sensitive, so entries whose prefix differs only
            // in case are ignored.
            if (!entry.FullName.StartsWith(resolver.MediaPrefix, StringComparison.Ordinal)) continue;
            var relative = entry.FullName[resolver.MediaPrefix.Length..];
            // Skips the prefix's own entry and directory entries, which have nothing to copy.
            if (relative.Length == 0 || relative.EndsWith('/')) continue;
            ValidateRelativePath(relative);
            if (!names.Add(relative)) throw new InvalidDataException("Duplicate media file path.");
            files.Add((entry, relative));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // With no media, nothing is created and the result carries a null folder and a count of
        // zero.
        if (files.Count == 0) return new MediaExtractionResult(null, 0);
        var desired = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        var parent = Path.GetDirectoryName(desired) ?? throw new IOException("Output folder has no parent.");
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException(parent);
        // Checks the parent and every ancestor up to the root, so a link anywhere above the output
        // folder rejects the extraction.
        for (var directory = new DirectoryInfo(parent); directory is not null; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Output folder cannot be inside a linked directory.");
        // Staging sits in the same parent as the destination so the final Directory.Move is a
        // rename within one volume.
        var staging = Path.Combine(parent, ".fm-media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // The trailing separator stops a sibling whose name merely starts with the staging
            // name from passing the prefix check.
            var boundary = staging + Path.DirectorySeparatorChar;
            foreach (var item in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Path.GetFullPath(Path.Combine(staging, item.Relative));
                if (!target.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Media file path escapes the output folder.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = item.Entry.Open();
                // CreateNew refuses to overwrite, so a collision fails rather than clobbering an
                // earlier file.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                await input.CopyToAsync(output, cancellationToken);
            }
            // Tries the desired name, then "name (2)", "name (3)" and so on; a move that fails
            // because something appeared at that name in the meantime moves on to the next suffix,
            // and any other IOException propagates.
            for (var suffix = 1; ; suffix++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = suffix == 1 ? desired : $"{desired} ({suffix})";
                if (Directory.Exists(destination) || File.Exists(destination)) continue;
                try { Directory.Move(staging, destination); return new MediaExtractionResult(destination, files.Count); } catch (IOException) when (Directory.Exists(destination) || File.Exists(destination)) { }
            }
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }, cancellationToken);
    private static void ValidateRelativePath(string relative)
    {
        if (relative.Contains('\\') || Path.IsPathRooted(relative)) throw new InvalidDataException("Unsafe media file path.");
        foreach (var segment in relative.Split('/'))
        {
            var root = segment.Split('.')[0];
            // Device names are matched on the text before the first dot, so "con.png" and
            // "COM1.jpg" are rejected while "image1.png" (root "image1") and "COM0.png" pass.
            // Empty segments from "a//b", trailing dots or spaces, and colons are refused too.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.Contains(':') || root.Equals("CON", StringComparison.OrdinalIgnoreCase) || root.Equals("PRN", StringComparison.OrdinalIgnoreCase) || root.Equals("AUX", StringComparison.OrdinalIgnoreCase) || root.Equals("NUL", StringComparison.OrdinalIgnoreCase) || (root.Length == 4 && (root.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || root.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && "123456789¹²³".Contains(root[3]))) throw new InvalidDataException("Unsafe media file path.");
        }
    }
}

// The media prefix of each Office package kind.
internal sealed class PptxMediaPathResolver : IMediaPathResolver { public string Extension => ".pptx"; public string MediaPrefix => "ppt/media/"; }
internal sealed class DocxMediaPathResolver : IMediaPathResolver { public string Extension => ".docx"; public string MediaPrefix => "word/media/"; }
internal sealed class XlsxMediaPathResolver : IMediaPathResolver { public string Extension => ".xlsx"; public string MediaPrefix => "xl/media/"; }
