/*
 * Converts JPEG XR files into PNG previews no larger than a requested size, and keeps the widths
 * of the file list's six columns. The decoder reads the source dimensions, works out a downscale
 * factor and rejects oversized output before decoding pixels. It then re-encodes the pixels as PNG
 * in memory and returns the bytes with the final dimensions. The width holder's Fit and Resize
 * methods read all six widths into an array, recompute them and assign every property back, so
 * each assignment refreshes Total.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System;
using System.IO;
using System.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ZenneDor.App;

public sealed class JpegXrDecoder : ZenneDor.Preview.Decoding.IFileDecoder
{
    /// <summary>
    /// The extension is lowercased, so ".JXR" also matches; the kind argument is ignored.
    /// </summary>
    public bool CanDecode(ZenneDor.Core.FileKind kind, string path) => Path.GetExtension(path).ToLowerInvariant() is ".wdp" or ".jxr" or ".hdp";
    public async System.Threading.Tasks.Task<ZenneDor.Preview.Decoding.DecodeResult> DecodeAsync(string path, int maxDimension, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var file = File.OpenRead(path);
        using var input = file.AsRandomAccessStream();
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.JpegXRDecoderId, input).AsTask(ct);
        // The scale is capped at 1, so images are only shrunk. For example, 4000x3000 with
        // maxDimension 1024 gives a scale of 0.256.
        double scale = Math.Min(1d, maxDimension / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        // The cast truncates, so that example gives 1024x768, and each side is kept at least 1
        // pixel.
        uint width = Math.Max(1, (uint)(decoder.PixelWidth * scale)), height = Math.Max(1, (uint)(decoder.PixelHeight * scale));
        // The product is taken as a long because uint multiplication could wrap, and the limit
        // applies to the scaled size.
        if ((long)width * height > 100_000_000) throw new IOException("JPEG XR слишком большой для конвертации: больше 100 млн пикселей.");
        var transform = new BitmapTransform { ScaledWidth = width, ScaledHeight = height, InterpolationMode = BitmapInterpolationMode.Fant };
        using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask(ct);
        using var output = new InMemoryRandomAccessStream();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output).AsTask(ct);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync().AsTask(ct);
        ct.ThrowIfCancellationRequested();
        // The encoder leaves the stream position at the end, and DataReader loads from the current
        // position.
        output.Seek(0);
        using var reader = new DataReader(output);
        // The checked cast throws rather than truncating if the PNG exceeds uint range.
        await reader.LoadAsync(checked((uint)output.Size)).AsTask(ct);
        var bytes = new byte[output.Size];
        reader.ReadBytes(bytes);
        return new(bytes, bitmap.PixelWidth, bitmap.PixelHeight);
    }
}

public sealed partial class ListColumnWidths : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _name = new(400);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _label = new(110);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _format = new(56);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _size = new(90);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _date = new(140);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private GridLength _created = new(140);
    /// <summary>
    /// The extra 100 is fixed non-column space, which Fit subtracts again.
    /// </summary>
    public double Total => Name.Value + Label.Value + Format.Value + Size.Value + Date.Value + Created.Value + 100;
    public void Fit(double width)
    {
        if (width <= 100) return;
        double avail = width - 100;
        var v = new[] { Name.Value, Label.Value, Format.Value, Size.Value, Date.Value, Created.Value };
        double sum = v.Sum();
        if (sum <= 0) return;
        // The widths are scaled in proportion. With the default widths summing to 936 and a width
        // of 568, the available space is 468, so every column halves and Name becomes 200.
        for (int i = 0; i < v.Length; i++) v[i] = avail * v[i] / sum;
        Name = new(v[0]); Label = new(v[1]); Format = new(v[2]); Size = new(v[3]); Date = new(v[4]); Created = new(v[5]);
    }
    public void Resize(int boundary, double delta)
    {
        var v = new[] { Name.Value, Label.Value, Format.Value, Size.Value, Date.Value, Created.Value };
        // Boundary i is the divider between columns i and i+1, so the valid values are 0 to 4.
        if (boundary < 0 || boundary >= v.Length - 1) return;
        double min0 = Math.Min(boundary == 0 ? 100 : 40, v[boundary]);
        double min1 = Math.Min(40, v[boundary + 1]);
        // The clamp keeps the first column at least 100 wide for Name and 40 for the others,
        // unless that column is already narrower. The pair's sum stays the same, so Total does not
        // change.
        delta = Math.Clamp(delta, min0 - v[boundary], v[boundary + 1] - min1);
        v[boundary] += delta; v[boundary + 1] -= delta;
        Name = new(v[0]); Label = new(v[1]); Format = new(v[2]); Size = new(v[3]); Date = new(v[4]); Created = new(v[5]);
    }
}
