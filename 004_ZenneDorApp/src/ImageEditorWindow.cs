/*
 * The image editor the preview's editor button opens. ImageEditorDocument loads the picture once,
 * through the JPEG XR decoder when that decoder takes the file and through SkiaSharp otherwise,
 * and keeps it as PNG bytes with its pixel size. ImageEditorWindow shows that document in its own
 * window; the main window keeps each open editor until its Closed event.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using ZenneDor.Core;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.App;

public sealed class ImageEditorDocument
{
    public required string Path { get; init; }
    public required byte[] PngBytes { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>
    /// Throws NotSupportedException when neither decoder can read the file.
    /// </summary>
    public static Task<ImageEditorDocument> OpenAsync(string path, IFileDecoder? jpegXrDecoder, CancellationToken ct) => Task.Run(async () =>
    {
        var kind = FileKindResolver.Resolve(System.IO.Path.GetExtension(path));
        if (jpegXrDecoder is not null && jpegXrDecoder.CanDecode(kind, path))
        {
            var decoded = await jpegXrDecoder.DecodeAsync(path, int.MaxValue, ct);
            return new ImageEditorDocument { Path = path, PngBytes = decoded.PngBytes, Width = decoded.Width, Height = decoded.Height };
        }
        using var bitmap = SKBitmap.Decode(path) ?? throw new NotSupportedException("Этот формат редактор не открывает.");
        ct.ThrowIfCancellationRequested();
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new ImageEditorDocument { Path = path, PngBytes = data.ToArray(), Width = bitmap.Width, Height = bitmap.Height };
    }, ct);
}

public sealed partial class ImageEditorWindow : Window
{
    private readonly ImageEditorDocument _document;

    public ImageEditorWindow(string path, ImageEditorDocument document)
    {
        _document = document;
        Title = "Редактор — " + System.IO.Path.GetFileName(path);
        var image = new Image { Stretch = Stretch.Uniform, Width = document.Width, Height = document.Height };
        Content = new Grid
        {
            Background = (Brush)Application.Current.Resources["ZennedorSurfaceBrush"],
            Children = { new ScrollViewer { ZoomMode = ZoomMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Content = image } },
        };
        _ = ShowAsync(image);
    }

    private async Task ShowAsync(Image image)
    {
        var source = new BitmapImage();
        using var stream = new MemoryStream(_document.PngBytes);
        await source.SetSourceAsync(stream.AsRandomAccessStream());
        image.Source = source;
    }
}
