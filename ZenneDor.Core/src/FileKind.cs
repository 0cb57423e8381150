/*
 * Sorts files into preview categories by extension. Resolve accepts the extension with or without
 * a leading dot, looks it up case-insensitively in a fixed table, and falls back to Other.
 * IsPreviewable treats Other as the only kind that cannot be previewed.
 */
namespace ZenneDor.Core;

/// <summary>Категории форматов для превью.</summary>
public enum FileKind
{
    /// <summary>
    /// Values count up from 6, so Image is 7 and Audio is 19.
    /// </summary>
    Other = 6,
    Image,
    Svg,
    Psd,
    Ai,
    Pdf,
    Pptx,
    Model3d,
    Clip,
    TextDocument,
    Spreadsheet,
    CadPreview,
    Video,
    Audio
}

public static class FileKindResolver
{
    /// <summary>
    /// Keys include the dot, and the OrdinalIgnoreCase comparer makes .JPG and .jpg hit the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, FileKind> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".png"] = FileKind.Image,
        [".webp"] = FileKind.Image, [".avif"] = FileKind.Image, [".heic"] = FileKind.Image,
        [".heif"] = FileKind.Image, [".bmp"] = FileKind.Image, [".tiff"] = FileKind.Image,
        [".tif"] = FileKind.Image, [".gif"] = FileKind.Image, [".wdp"] = FileKind.Image,
        [".jxr"] = FileKind.Image, [".hdp"] = FileKind.Image,

        [".svg"] = FileKind.Svg,
        [".psd"] = FileKind.Psd,
        [".ai"] = FileKind.Ai,
        [".pdf"] = FileKind.Pdf,
        [".pptx"] = FileKind.Pptx,
        [".stl"] = FileKind.Model3d, [".obj"] = FileKind.Model3d, [".fbx"] = FileKind.Model3d,
        [".clip"] = FileKind.Clip,
        [".txt"] = FileKind.TextDocument, [".md"] = FileKind.TextDocument, [".docx"] = FileKind.TextDocument,
        [".xlsx"] = FileKind.Spreadsheet,

        [".max"] = FileKind.CadPreview, [".dwg"] = FileKind.CadPreview, [".dxf"] = FileKind.CadPreview,

        [".mp4"] = FileKind.Video, [".m4v"] = FileKind.Video, [".mov"] = FileKind.Video,
        [".avi"] = FileKind.Video, [".mkv"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".wmv"] = FileKind.Video, [".mpg"] = FileKind.Video, [".mpeg"] = FileKind.Video,
        [".mts"] = FileKind.Video, [".m2ts"] = FileKind.Video,

        [".mp3"] = FileKind.Audio, [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio,
        [".flac"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".ogg"] = FileKind.Audio, [".wma"] = FileKind.Audio,
    };

    public static FileKind Resolve(string extension)
    {
        // Null or empty input, such as a file with no extension, is Other.
        if (string.IsNullOrEmpty(extension)) return FileKind.Other;
        // "png" becomes ".png", so both forms match the dotted keys.
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        return Map.TryGetValue(ext, out var kind) ? kind : FileKind.Other;
    }

    public static bool IsPreviewable(FileKind kind) => kind != FileKind.Other;
}
