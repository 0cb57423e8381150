/*
 * Window members the transfer, update, work-location, size-filter and 3D preview code calls:
 * the name-clash prompt a running transfer waits on (queued on the window's dispatcher, because
 * FileTransfer runs on the thread pool), the "move to" command, the update shutdown flag that ends
 * the process once the launcher runs, and the viewer set-up that joins the WebView2 to
 * ModelViewerHandlers. The token-checked 3D host of InitializeTokenModelViewerAsync keeps its state
 * and stream wrappers at the end; the preview itself goes through ModelViewerHandlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Core;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    // An update install is running: the check and install buttons wait for it to end.
    private bool installInProgress;
    private bool _trustedUpdateShutdown;

    /// <summary>
    /// Set once the update launcher has confirmed it runs. The closing window then ends the whole
    /// process, so the launcher, which waits for this process to exit, can start the installer.
    /// </summary>
    private bool TrustedUpdateShutdown
    {
        get => _trustedUpdateShutdown;
        set
        {
            if (value && !_trustedUpdateShutdown) Closed += (_, _) => Application.Current.Exit();
            _trustedUpdateShutdown = value;
        }
    }

    private bool IsVisible => AppWindow.IsVisible;

    /// <summary>
    /// Asks how to settle one name clash of a running transfer. Apply is the "for all such clashes"
    /// box. Closing the dialog cancels the transfer. For a folder, replacing merges the two folders.
    /// </summary>
    private Task<(TransferConflictAction Action, bool Apply)> ConflictAsync(string name, bool isFolder, bool move, bool sameRoot)
    {
        var completion = new TaskCompletionSource<(TransferConflictAction, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                var apply = new CheckBox { Content = "Применить ко всем таким совпадениям" };
                var action = await ShowConfirmAsync(
                    isFolder ? "Папка уже существует" : "Файл уже существует",
                    $"В папке назначения уже есть {(isFolder ? "папка" : "файл")} «{name}»." + (isFolder ? " «Заменить» объединит папки."
                        : move && sameRoot ? " «Заменить» переместит файл поверх существующего." : ""),
                    "Оставить обе", "Обычный", "Пропустить", "Заменить", destructiveCommand: !isFolder, apply);
                completion.TrySetResult((action, apply.IsChecked == true));
            }
            catch (OperationCanceledException) { completion.TrySetResult((TransferConflictAction.Cancel, false)); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }))
            completion.SetException(new OperationCanceledException("Окно закрыто."));
        return completion.Task;
    }

    /// <summary>
    /// A clash prompt with three answers: the primary button keeps both (Rename), the secondary
    /// skips and the third replaces. Tone «Обычный» makes keeping both the default button; with
    /// destructiveCommand the replace button is drawn as dangerous. Closing the dialog throws
    /// OperationCanceledException. An extra control (such as an "apply to all" box) goes under the
    /// message.
    /// </summary>
    private async Task<TransferConflictAction> ShowConfirmAsync(string title, string message, string keepBoth, string tone,
        string skip, string replace, bool destructiveCommand, UIElement? extra = null)
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) body.Children.Add(extra);
        var replaceButton = new Button { Content = replace };
        if (destructiveCommand) replaceButton.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        body.Children.Add(replaceButton);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = body,
            PrimaryButtonText = keepBoth,
            SecondaryButtonText = skip,
            CloseButtonText = "Отмена",
            DefaultButton = tone == "Обычный" ? ContentDialogButton.Primary : ContentDialogButton.Close
        };
        StyleFmDialog(dialog);
        var replaced = false;
        replaceButton.Click += (_, _) => { replaced = true; dialog.Hide(); };
        var result = await dialog.ShowAsync();
        if (replaced) return TransferConflictAction.Replace;
        return result switch
        {
            ContentDialogResult.Primary => TransferConflictAction.Rename,
            ContentDialogResult.Secondary => TransferConflictAction.Skip,
            _ => throw new OperationCanceledException("Операция отменена.")
        };
    }

    /// <summary>
    /// "Переместить…": the user picks a folder, and the entries are moved there like a cut and
    /// paste. Cancelling the picker does nothing.
    /// </summary>
    private async Task ShowMoveAsync(FileEntry[] entries)
    {
        if (entries.Length == 0 || _transferInProgress) return;
        var destination = await PickFolderAsync();
        if (destination is null) return;
        await TransferFilesAsync(entries.Select(entry => entry.FullName).ToArray(), destination, move: true);
    }

    /// <summary>
    /// Selects exactly these entries in the visible file view; entries not listed there are left
    /// out.
    /// </summary>
    private void SelectFiles(FileEntry[] entries)
    {
        var view = ActiveFileView;
        view.SelectedItems.Clear();
        foreach (var item in view.Items.OfType<FileItemViewModel>())
            if (entries.Any(entry => string.Equals(entry.FullName, item.Entry.FullName, StringComparison.OrdinalIgnoreCase)))
                view.SelectedItems.Add(item);
    }

    /// <summary>
    /// The sidebar's "add" item: a folder chosen in the picker joins the work locations unless it is
    /// already there, compared without case.
    /// </summary>
    private async void AddWorkLocation()
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder is null) return;
            if (!_services.WorkLocations.GetAll().Any(path => path.Equals(folder, StringComparison.OrdinalIgnoreCase)))
                _services.WorkLocations.Add(folder);
            _vm.RefreshSidebar();
            RebuildWorkLocations();
        }
        catch (Exception exception) { ShowOperationFeedback("Не удалось добавить папку: " + exception.Message, false); }
    }

    /// <summary>
    /// The large-files box's "custom" entry: asks for a size in megabytes and selects the custom
    /// item with that threshold, which turns the filter on. Cancelling puts the old choice back.
    /// </summary>
    private async Task ChooseFileSizeAsync()
    {
        var size = new NumberBox
        {
            Header = "Показывать файлы больше, МБ",
            Minimum = 0.001,
            Value = _vm.LargeFileThresholdBytes > 0 ? _vm.LargeFileThresholdBytes / 1024d / 1024 : 100,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Свой размер",
            Content = size,
            PrimaryButtonText = "Применить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        StyleFmDialog(dialog);
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && double.IsFinite(size.Value) && size.Value > 0)
        {
            EnsureCustomSizeItem((long)Math.Round(size.Value * 1024 * 1024));
            LargeFilesBox.SelectedItem = _customSizeItem;
        }
        else RestoreSizeSelection();
    }

    /// <summary>
    /// Creates the viewer's WebView2 with its own data folder, hands its file requests and messages
    /// to ModelViewerHandlers, maps Assets\ThreeD to the viewer origin and opens the page.
    /// Completes when the page reports "ready", faults on "initError" or a failed navigation, and
    /// throws TimeoutException after 30 seconds.
    /// </summary>
    private async Task InitializeModelViewerAsync()
    {
        _modelReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _modelWebView = new WebView2 { DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 29, 30, 59) };
        ModelViewport.Children.Insert(0, _modelWebView);
        var environment = await CoreWebView2Environment
            .CreateWithOptionsAsync(null, Path.Combine(FileTouchStartupState.DataDirectory, "3DWebView"), null);
        await _modelWebView.EnsureCoreWebView2Async(environment);
        var core = _modelWebView.CoreWebView2;
        var handlers = new ModelViewerHandlers { window = this, environment = environment };
        core.AddWebResourceRequestedFilter("https://fm-model-*.invalid/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += handlers.WebResourceRequested;
        core.NavigationCompleted += handlers.NavigationCompleted;
        core.ProcessFailed += handlers.ProcessFailed;
        core.WebMessageReceived += handlers.WebMessageReceived;
        LockDownModelViewer(core);
        core.SetVirtualHostNameToFolderMapping("fm-viewer.invalid",
            Path.Combine(AppContext.BaseDirectory, "Assets", "ThreeD"), CoreWebView2HostResourceAccessKind.DenyCors);
        core.Navigate(ViewerOrigin + "index.html");
        await _modelReady.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    // Token-checked 3D host (InitializeTokenModelViewerAsync): the folder it serves, the expected
    // sizes and token, the response streams it keeps open, its load timeout and generation.
    private string _3dModelBaseDirectory = "", _3dModelFolder = "";
    private string? _model3DToken, _activeModelRelative;
    private readonly Dictionary<string, long> _model3DSizes = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _model3DResponses = new(1, 1);
    private readonly List<Stream> _activeModel3DResponses = [];
    private CancellationTokenSource? _model3DTimeout;
    private int? _loading3DModel;
    private int _model3DGeneration;
    private (bool ModelViewer, string Path)? _source;

    /// <summary>The unescaped value of name in a "?a=1&amp;b=2" query, or null.</summary>
    private static string? QueryValue(string query, string name) => query.TrimStart('?').Split('&')
        .Select(item => item.Split('=', 2)).FirstOrDefault(pair => pair.Length == 2 && pair[0] == name) is { } found
        ? Uri.UnescapeDataString(found[1]) : null;

    /// <summary>Ends every response stream still open and forgets the served model.</summary>
    private async Task CleanupModel3DViewerAsync()
    {
        await _model3DResponses.WaitAsync();
        try
        {
            foreach (var stream in _activeModel3DResponses) { try { stream.Dispose(); } catch (IOException) { } }
            _activeModel3DResponses.Clear();
            _activeModelRelative = null;
        }
        finally { _model3DResponses.Release(); }
    }

    /// <summary>Once the page is ready, the status line shows the served model file and its size.</summary>
    private void TryLoadPointCloudStatistics(string directory)
    {
        var model = Path.Combine(directory, Path.GetFileName(_3dModelFolder));
        ModelStatus.Text = File.Exists(model) ? $"{Path.GetFileName(model)} · {FileEntry.FormatSize(new FileInfo(model).Length)}" : "";
        ModelStatus.Visibility = ModelStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void update3dProgress(string value)
    {
        ModelStatus.Text = "Загрузка 3D… " + value.Trim('"');
        ModelStatus.Visibility = Visibility.Visible;
    }

    /// <summary>Passes everything through to the wrapped stream, which it owns.</summary>
    private abstract class WrappedStream(Stream inner) : Stream
    {
        protected Stream Inner => inner;
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Ends length bytes after the position the inner stream had when wrapped.</summary>
    private sealed class LimitedStream(Stream inner, long length) : WrappedStream(inner)
    {
        private readonly long _end = inner.Position + length;
        public override long Length => Math.Min(base.Length, _end);
        public override int Read(byte[] buffer, int offset, int count) =>
            Inner.Read(buffer, offset, (int)Math.Clamp(_end - Inner.Position, 0, count));
    }

    /// <summary>
    /// Refuses reads once total has passed since it was made, and cancels an asynchronous read
    /// that takes longer than perRead.
    /// </summary>
    private sealed class TimedStream(Stream inner, TimeSpan perRead, TimeSpan total) : WrappedStream(inner)
    {
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_clock.Elapsed > total) throw new TimeoutException();
            return Inner.Read(buffer, offset, count);
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_clock.Elapsed > total) throw new TimeoutException();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(perRead);
            return await Inner.ReadAsync(buffer, limit.Token);
        }
    }
}
