/*
 * Drives the preview pane of the main window. When the selection changes, UpdatePreviewPanel
 * resets all view state and cancels the previous preview through the shared _previewCts. It then
 * renders a 1200 px preview on a worker thread and posts the result back through DispatcherQueue.
 * Documents and presentations also get a page strip whose pages load through the same decoders.
 * Print mode turns pixel dimensions into millimetres at a chosen PPI and places badges beside the
 * scaled image. The remaining handlers build flyouts for opening files in other programs,
 * converting to PNG, JPEG or WebP, and copying files or paths to the clipboard.
 */
using System.Collections;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.WinUI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Preview;
using ZenneDor.Metadata;
using ZenneDor.Preview.Decoding;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using WinRT;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using System.IO;
using System.Net.Http;
using System.Runtime;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fresh flyout on every click with three PPI choices. Each item carries its PPI as a
    /// string Tag, which OnPrintResolution parses back to an int.
    /// </summary>
    private void OnPrintSize(object sender, RoutedEventArgs e)
    {
        var flyout = new MenuFlyout();
        foreach (var ppi in new[] { 300, 250, 200 })
        {
            var item = new MenuFlyoutItem { Text = $"{ppi} PPI", Tag = ppi.ToString() };
            item.Click += OnPrintResolution;
            flyout.Items.Add(item);
        }
        flyout.ShowAt((FrameworkElement)PrintSizeButton);
    }
    private void OnPrintResolution(object sender, RoutedEventArgs e)
    {
        // Does nothing until a preview has loaded and print dimensions were read. _printSize is
        // only set for Image and Layered kinds, so other kinds never enter print mode.
        if (_printSize == null || PreviewImage.Source == null) return;
        _printPpi = int.Parse((string)(((MenuFlyoutItem)sender).Tag)!);
        _printMode = true;
        _viewActualSize = true;
        // The scale maps the pixel width to 96-DIP-per-inch units at the chosen PPI, relative to
        // the image's laid-out width. For example, 3000 px at 300 PPI gives 3000 × 96 / 300 = 960
        // DIPs; if PreviewImage.Width is 1200, the scale passed is 0.8.
        CenterPreview(_printSize.PixelWidth * 96.0 / _printPpi / PreviewImage.Width);
        UpdatePrintLabels();
    }

    private void UpdatePrintLabels()
    {
        // The badges show only in print mode with both a print size and an image. Any reset, such
        // as UpdatePreviewPanel clearing _printMode, hides them through this same method.
        var show = _printMode && _printSize != null && PreviewImage.Source != null;
        PrintWidthBadge.Visibility = PrintHeightBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        PrintWidthLabel.Text = $"{_printSize!.WidthMm(_printPpi):0.0} мм · {_printPpi} PPI";
        PrintHeightLabel.Text = $"{_printSize.HeightMm(_printPpi):0.0} мм";
        // Measuring with unbounded space fills DesiredSize with each badge's natural size for the
        // new text, which the centring below depends on.
        PrintWidthBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        PrintHeightBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Positions come from the preview transform: the translation gives the image's top-left
        // corner, and the layout size times the scale gives its on-screen extent.
        var x = PreviewTransform.TranslateX;
        var y = PreviewTransform.TranslateY;
        var width = PreviewImage.Width * PreviewTransform.ScaleX;
        var height = PreviewImage.Height * PreviewTransform.ScaleY;
        // The width badge is centred under the image's bottom edge and kept at least 4 px inside
        // the scroll viewport. Math.Max keeps the upper bound at or above the lower one when the
        // viewport is narrower than the badge, because Math.Clamp throws if max is less than min.
        Canvas.SetLeft(PrintWidthBadge, Math.Clamp(x + width / 2 - PrintWidthBadge.DesiredSize.Width / 2,
            4, Math.Max(4, PreviewScroll.ActualWidth - PrintWidthBadge.DesiredSize.Width - 4)));
        // Sits 6 px below the image and is clamped so it stays within the viewport, leaving 30 px
        // at the bottom.
        Canvas.SetTop(PrintWidthBadge, Math.Clamp(y + height + 6, 4, Math.Max(4, PreviewScroll.ActualHeight - 30)));
        // The height badge sits 6 px to the right of the image's right edge, with the same 4 px
        // and 30 px viewport limits.
        Canvas.SetLeft(PrintHeightBadge, Math.Clamp(x + width + 6, 4,
            Math.Max(4, PreviewScroll.ActualWidth - 30)));
        // Uses the badge's measured width as its vertical extent, centred on the image's vertical
        // midpoint. The lower bound keeps that whole extent plus 4 px below the top of the
        // viewport.
        Canvas.SetTop(PrintHeightBadge, Math.Clamp(y + height / 2 + PrintHeightBadge.DesiredSize.Width / 2,
            PrintHeightBadge.DesiredSize.Width + 4, Math.Max(PrintHeightBadge.DesiredSize.Width + 4, PreviewScroll.ActualHeight - 4)));
    }

    private void UpdatePreviewPanel()
    {
        _previewSlideNumber = 1;
        TransformButton.Visibility = Visibility.Collapsed;
        ResetModelPreview();
        StopPreviewPan();
        _printSize = null;
        _printMode = false;
        PrintSizeButton.IsEnabled = false;
        ConvertButton.IsEnabled = false;
        UpdatePrintLabels();
        // Cancelling the previous token makes any still-running preview or page load for the old
        // selection skip its UI updates, because every later step checks ct.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var ct = _previewCts.Token;
        PptxStrip.Children.Clear();
        PptxStrip.Visibility = Visibility.Collapsed;
        _viewActualSize = false;
        PreviewPixels.Text = "";
        PreviewImage.Source = null;
        // NaN width and height let the Image size itself from its next source again, undoing any
        // fixed size set for actual-size or print views.
        PreviewImage.Width = PreviewImage.Height = double.NaN;
        PreviewImage.MaxWidth = double.PositiveInfinity;
        PreviewImage.MaxHeight = double.PositiveInfinity;
        ApplyFit();
        // Every preview command button is enabled only when a file, not a folder, is selected. The
        // Photoshop, Illustrator and PowerPoint buttons additionally require InstalledApps to
        // report the program.
        foreach (var button in PreviewCommands.Children.Concat(PreviewIconCommands.Children).OfType<Button>())
            button.IsEnabled = _selected?.Entry is { IsFolder: false };
        OpenPs.Visibility = _selected?.Entry is { IsFolder: false } && InstalledApps.Photoshop ? Visibility.Visible : Visibility.Collapsed;
        OpenAi.Visibility = _selected?.Entry is { IsFolder: false } && InstalledApps.Illustrator ? Visibility.Visible : Visibility.Collapsed;
        OpenPpt.Visibility = _selected?.Entry is { IsFolder: false } && InstalledApps.PowerPoint ? Visibility.Visible : Visibility.Collapsed;
        UpdateExtractMediaState();
        ReferenceButton.Visibility = Visibility.Visible;
        EditorButton.Visibility = Visibility.Visible;
        FitButton.IsEnabled = false;
        PrintSizeButton.IsEnabled = false;
        ConvertButton.IsEnabled = false;
        var entry = _selected?.Entry;
        // With no selection or a folder selected, the pane is left empty after the reset above.
        if (entry == null || entry.IsFolder)
        {
            PreviewTitle.Text = "";
            PreviewImage.Source = null;
            return;
        }

        PreviewTitle.Text = entry.Name;
        PreviewTitle.Foreground = Converters.LabelBrush(_selected!.TagColor);
        var path = entry.FullName;
        var kind = entry.Kind;
        EditorButton.Visibility = kind is FileKind.Image or FileKind.Psd
            ? Visibility.Visible : Visibility.Collapsed;
        ReferenceButton.Visibility = kind is FileKind.Image or FileKind.Psd or FileKind.Svg or FileKind.Ai or FileKind.Video
            ? Visibility.Visible : Visibility.Collapsed;
        TransformButton.Visibility = ImageTransform.Supports(path) ? Visibility.Visible : Visibility.Collapsed;
        // 3D models use their own preview path and never reach the bitmap pipeline or the page
        // strip.
        if (kind is FileKind.Model3d)
        {
            _ = ShowModelPreviewAsync(path, ct);
            return;
        }
        // The heavy decoding runs on the thread pool. Passing ct means a task cancelled before it
        // starts never runs at all.
        Task.Run(async () =>
        {
            try
            {
                DecodeResult? preview = null;
                if (kind is FileKind.Pptx)
                {
                    // Presentations request slide 1 in PptxThumbMode.Preview. The thumbnail's
                    // PageCount is kept and later reused as the slide count.
                    var thumb = await _services.Thumbnails.GetThumbnailAsync(entry, 1200,
                        PptxThumbMode.Custom, 1, ct);
                    preview = new DecodeResult(thumb.PngBytes, thumb.Width, thumb.Height, thumb.PageCount);
                }
                else if (kind is FileKind.Ai or FileKind.Pdf
                    && PdfDecoder.LooksLikePdf(path))
                {
                    // PDF-backed vector and document files render page index 0 directly, at a 1200
                    // px size.
                    preview = await PdfDecoder.RenderPageAsync(path, 0, 1200, ct);
                }
                else
                {
                    var thumb = await _services.Thumbnails.GetThumbnailAsync(entry, 1200, ct);
                    preview = new DecodeResult(thumb.PngBytes, thumb.Width, thumb.Height, thumb.PageCount);
                }
                // A missing preview leaves the pane blank, with no page strip and no print or
                // convert controls.
                if (preview == null) return;

                PrintSize? printSize = null;
                if (kind is FileKind.Image or FileKind.Psd)
                {
                    try
                    {
                        // JPEG XR extensions get their oriented pixel size from the WIC
                        // BitmapDecoder; other images use PrintSize.Read. Any failure is only
                        // logged and leaves printSize null, so the preview still shows but print
                        // mode stays disabled.
                        if (System.IO.Path.GetExtension(path).ToLowerInvariant() is ".wdp" or ".jxr" or ".hdp")
                        {
                            using var file = File.OpenRead(path);
                            using var stream = file.AsRandomAccessStream();
                            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct);
                            printSize = new PrintSize((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
                        }
                        else printSize = PrintSize.Read(path);
                    }
                    catch (Exception ex)
                    {
                        App.Log("print dimensions: " + ex.Message);
                    }
                }

                // UI work is posted to the window's dispatcher. The token is checked both before
                // and after awaiting the bitmap, because the selection can change during that
                // await.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    if (ct.IsCancellationRequested) return;
                    var image = await ImageHelpers.FromPngAsync(preview.PngBytes);
                    if (ct.IsCancellationRequested || image == null) return;
                    PreviewImage.Source = image;
                    FitButton.IsEnabled = true;
                    // Prefers the true pixel size. Otherwise, previewable kinds show the rendered
                    // preview's size, for example "Превью: 1200 × 848 px", and other kinds show
                    // nothing.
                    PreviewPixels.Text = printSize != null
                        ? $"{printSize.PixelWidth} × {printSize.PixelHeight} px"
                        : FileKindResolver.IsPreviewable(kind)
                        ? $"Превью: {preview.Width} × {preview.Height} px" : "";
                    _printSize = printSize;
                    PrintSizeButton.IsEnabled = printSize != null;
                    ConvertButton.IsEnabled = ImageConverter.CanConvert(kind);
                    ApplyFit();
                });
                // The page count is computed here on the worker thread. The strip is built on the
                // UI thread only if this selection is still current.
                if (kind is FileKind.Pdf or FileKind.Pptx ||
                    (kind is FileKind.Ai && PdfDecoder.LooksLikePdf(path)))
                {
                    // Prefers the count returned with the presentation thumbnail and falls back to
                    // counting slides in the file.
                    var pageCount = kind is FileKind.Pptx
                        ? preview.PageCount ?? PptxDecoder.GetSlideCount(path)
                        : PdfDecoder.CountPages(path);
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (!ct.IsCancellationRequested)
                            BuildDocumentStrip(path, pageCount, kind, ct);
                    });
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { /* тихо: нет превью — оставляем пустое превью */ }
        }, ct);
    }

    /// <summary>
    /// The strip's state lives in locals captured by the nested LoadAsync and the button handlers.
    /// Each call replaces the strip built for the previous file.
    /// </summary>
    private void BuildDocumentStrip(string path, int pageCount, FileKind kind, CancellationToken ct)
    {
        PptxStrip.Children.Clear();
        var page = 1;
        // Generation counter: every load increments it, and only the newest load may show its
        // image or restore the buttons. For example, two quick Next clicks start loads 2 and 3; if
        // load 2 finishes last, it finds request = 3 and discards its result.
        var request = 0;
        Button previous = new() { Content = "‹", MinWidth = 36 };
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Button next = new() { Content = "›", MinWidth = 36 };
        async Task LoadAsync(int targetPage)
        {
            // Out-of-range targets are ignored, so a click at either end of the document is a
            // no-op.
            if (targetPage < 1 || targetPage > pageCount) return;
            var current = Interlocked.Increment(ref request);
            page = targetPage;
            // Both buttons are disabled for the whole load. Only the newest load's finally block
            // turns them back on.
            previous.IsEnabled = next.IsEnabled = false;
            label.Text = kind is FileKind.Pptx
                ? $"Слайд {page} из {pageCount}"
                : kind is FileKind.Model3d ? "Только текстовые данные"
                : $"Страница {page} из {pageCount}";
            try
            {
                DecodeResult preview;
                if (kind is FileKind.Pptx)
                {
                    // Builds a minimal FileEntry from the path alone, with size 0, the current
                    // time and not a folder, so the thumbnail service can be asked for a specific
                    // slide.
                    var thumb = await _services.Thumbnails.GetThumbnailAsync(new FileEntry { FullName = path,
                        Name = System.IO.Path.GetFileName(path), Extension = System.IO.Path.GetExtension(path), SizeBytes = 0,
                        ModifiedUtc = DateTime.UtcNow, CreatedUtc = DateTime.UtcNow, IsFolder = false }, 1200,
                        PptxThumbMode.Custom, page, ct);
                    preview = new DecodeResult(thumb.PngBytes, thumb.Width, thumb.Height,
                        thumb.PageCount);
                }
                else preview = await PdfDecoder.RenderPageAsync(path, page - 1, 1200, ct);
                var image = await ImageHelpers.FromPngAsync(preview.PngBytes);
                // CompareExchange with 0 and 0 is used as an atomic read of request that never
                // changes it.
                if (!ct.IsCancellationRequested && Interlocked.CompareExchange(ref request, 0, 0) == current)
                {
                    PreviewImage.Source = image;
                    // Remembering the shown slide lets a later conversion know which slide to copy.
                    _previewSlideNumber = page;
                    ApplyFit();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only non-cancellation failures are reported. Cancellation is not caught here and
                // ends the task without touching the status line.
                StatusText.Text = "Не удалось загрузить страницу";
            }
            finally
            {
                // Only the newest request restores the label and the buttons, so a stale load
                // finishing late cannot re-enable navigation while a newer page is still loading.
                if (Interlocked.CompareExchange(ref request, 0, 0) == current)
                {
                    label.Text = kind is FileKind.Pptx
                        ? $"Слайд {page} из {pageCount}"
                        : kind == FileKind.Model3d ? "Только текстовые данные"
                        : $"Страница {page} из {pageCount}";
                    previous.IsEnabled = page > 1; next.IsEnabled = page < pageCount;
                }
            }
        }
        // The handlers read the captured page at click time, so each step is relative to the last
        // requested page, even if that page is still loading.
        previous.Click += (_, _) => _ = LoadAsync(page - 1);
        next.Click += (_, _) => _ = LoadAsync(page + 1);
        _ = LoadAsync(1);
        PptxStrip.Children.Add(previous);
        PptxStrip.Children.Add(label);
        PptxStrip.Children.Add(next);
        // A single-page document keeps the strip hidden, but page 1 still loads through LoadAsync.
        PptxStrip.Visibility = pageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Logs the open, then lets the shell launch the file's default handler. Launch errors are
    /// swallowed.
    /// </summary>
    private void OpenFile(string path)
    {
        _vm.LogOpened(path);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    private void OnPreviewOpenMenu(object sender, RoutedEventArgs e)
    {
        var entry = _selected?.Entry;
        if (entry is null || entry.IsFolder) return;
        var flyout = new MenuFlyout();
        var openWith = new MenuFlyoutSubItem { Text = "С помощью" };
        // The "open with" submenu is filled asynchronously while the flyout is already showing.
        _ = PopulateOpenWithAsync(openWith.Items, entry.FullName);
        flyout.Items.Add(openWith);
        var revealItem = new MenuFlyoutItem { Text = "В проводнике" };
        // Explorer's /select switch with the quoted path opens the containing folder with the file
        // highlighted.
        revealItem.Click += (_, _) => Process.Start("explorer.exe", "/select,\"" + entry.FullName + "\"");
        flyout.Items.Add(revealItem);
        flyout.ShowAt((FrameworkElement)sender);
    }

    private void OnConvert(object sender, RoutedEventArgs e)
    {
        var entry = _selected?.Entry;
        if (entry is null || entry.IsFolder || !ImageConverter.CanConvert(entry.Kind)) return;
        var flyout = new MenuFlyout();
        AddConversionItems(flyout.Items, entry);
        flyout.ShowAt((FrameworkElement)ConvertButton);
    }

    private void AddConversionItems(IList<MenuFlyoutItemBase> items, FileEntry entry)
    {
        // The slide number comes from the preview only when this entry is the selected
        // presentation; otherwise slide 1 is used.
        var slideNumber = entry.Kind == FileKind.Pptx && _selected?.Entry.FullName == entry.FullName
            ? _previewSlideNumber : 1;
        (string Name, string Extension)[] targets =
        [
            ("PNG", ".png"),
            ("JPEG — белый фон", ".jpg"),
            ("WebP", ".webp"),
        ];
        foreach (var (name, extension) in targets)
        {
                    // The suffix tells the user what will be converted: the chosen slide, page 1
                    // of vector and document files, or RAW files, with those cases capped at 4096
                    // px.
                    var detail = entry.Kind == FileKind.Pptx
                ? $" — слайд {slideNumber}, до 4096 px"
                : entry.Kind is FileKind.Ai or FileKind.Pdf ? " — страница 1, до 4096 px" : "";
            var item = new MenuFlyoutItem { Text = name + detail };
            item.Click += (_, _) =>
            {
                // Selects the entry first, then hands the extension (with its dot) and the slide to
                // ConvertTarget, which makes the copy.
                SelectFiles([entry]);
                new ConvertTarget { extension = extension, scope = new ConvertScope { owner = this, entry = entry,
                    slideNumber = entry.Kind == FileKind.Pptx ? slideNumber : 1 } }.OnConvertClick(this, new RoutedEventArgs());
            };
            items.Add(item);
        }
    }

    private async Task PopulateOpenWithAsync(IList<MenuFlyoutItemBase> items, string path)
    {
        // A disabled placeholder shows while OpenWithApps.Find runs on the thread pool; the
        // results replace it. On failure the list is cleared and the error logged. The "choose
        // another program" item is always appended, after a separator when results exist.
        items.Add(new MenuFlyoutItem { Text = "Поиск программ…", IsEnabled = false });
        try
        {
            var apps = await Task.Run(() => OpenWithApps.Find(System.IO.Path.GetExtension(path)));
            items.Clear();
            foreach (var app in apps)
            {
                var item = new MenuFlyoutItem { Text = app.Name };
                item.Click += (_, _) =>
                {
                    // Apps with a command are launched with the quoted path as their argument;
                    // apps without one go through their shell handler (OpenWithAppChoice). A
                    // command that cannot be started is reported, and the file is logged as opened
                    // only after a start.
                    if (app.Executable != null)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = app.Executable, Arguments = "\"" + path + "\"", UseShellExecute = true
                            });
                            _vm.LogOpened(path);
                        }
                        catch (Exception ex) { ShowOperationFeedback("Не удалось открыть файл: " + ex.Message); }
                    }
                    else new OpenWithAppChoice { app = app, scope = new OpenWithScope { path = path, owner = this } }.OnOpenClick(this, new RoutedEventArgs());
                };
                items.Add(item);
            }
        }
        catch (Exception ex)
        {
            items.Clear();
            App.Log("open with: " + ex.Message);
        }
        if (items.Count > 0) items.Add(new MenuFlyoutSeparator());
        var choose = new MenuFlyoutItem { Text = "Выбрать другую программу…" };
        choose.Click += new OpenWithScope { path = path, owner = this }.OnChooseOtherClick;
        items.Add(choose);
    }

    /// <summary>
    /// Shared by the Photoshop, Illustrator and PowerPoint buttons, which differ only in the
    /// executable name. The path is quoted so spaces survive, and launch errors are swallowed after
    /// the open has been logged.
    /// </summary>
    private void RunAssociated(string command, FileEntry entry)
    {
        _vm.LogOpened(entry.FullName);
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = command,
                Arguments = "\"" + entry.FullName + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    private void OnOpenPs(object sender, RoutedEventArgs e)
    { if (_selected != null) RunAssociated("photoshop.exe", _selected.Entry); }

    private void OnOpenAi(object sender, RoutedEventArgs e)
    { if (_selected != null) RunAssociated("illustrator.exe", _selected.Entry); }

    private void OnOpenPpt(object sender, RoutedEventArgs e)
    { if (_selected != null) RunAssociated("powerpnt.exe", _selected.Entry); }

    private MenuFlyoutItem CreateCopyMenuItem(FileEntry[] entries)
    {
        var item = new MenuFlyoutItem { Text = "Копировать", KeyboardAcceleratorTextOverride = "Ctrl+C" };
        item.Click += async (_, _) => await CopyFilesAsync(entries);
        return item;
    }

    private MenuFlyoutItem CreateCopyPathMenuItem(IEnumerable<string> paths)
    {
        // The paths are joined once, when the menu is built, one per line.
        var text = string.Join(Environment.NewLine, paths);
        var item = new MenuFlyoutItem { Text = "Скопировать путь" };
        item.Click += (_, _) =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
                // Flush keeps the text on the clipboard even after the application exits.
                Clipboard.Flush();
                StatusText.Text = "Путь скопирован";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не удалось скопировать путь: " + ex.Message;
            }
        };
        return item;
    }

    private async Task CopyFilesAsync(FileEntry[] entries)
    {
        // An empty selection is a no-op. On success or failure, both the status line and the
        // operation feedback report the result.
        if (entries.Length == 0) return;
        try
        {
            await FileClipboard.SetAsync(WindowNative.GetWindowHandle(this), entries.Select(entry => entry.FullName), false);
            StatusText.Text = $"Скопировано в буфер: {entries.Length}. Откройте папку назначения и нажмите Ctrl+V.";
            ShowOperationFeedback($"В буфере: {entries.Length} · Ctrl+V — вставить", false);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось скопировать: " + ex.Message;
            ShowOperationFeedback("Не удалось скопировать в буфер", false);
        }
    }
}
