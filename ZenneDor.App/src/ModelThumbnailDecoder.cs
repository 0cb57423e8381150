/*
 * Renders thumbnails of OBJ and FBX models by posting the file bytes to a hidden WebView2 page
 * served from a local virtual host, then waiting for the page to reply with a PNG data URL.
 * DecodeAsync runs one request at a time, reads the file and moves to the host panel's UI thread.
 * There the view is created once by InitializeAsync, and each request gets a fresh result source.
 * OnMessage completes that source when a reply with the current request id arrives. Page errors,
 * crashes and the 30-second timeout all end in null rather than an exception.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Preview.Decoding;
using ZenneDor.Core;
using SkiaSharp;
using System.Text.Json;

namespace ZenneDor.App;

public sealed class ModelThumbnailDecoder : IFileDecoder
{
    private Panel? _host;
    private WebView2? _view;
    private Task? _initialization;
    private TaskCompletionSource? _ready;
    private TaskCompletionSource<DecodeResult?>? _result;
    /// <summary>
    /// Only one decode may be in flight, because _result and _request are single shared slots that
    /// OnMessage matches replies against.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Incremented for every load and clear message, so a late reply to an earlier load never
    /// matches the current id.
    /// </summary>
    private int _request;
    private const string Origin = "https://fm-viewer.invalid/";

    public void Attach(Panel host) => _host = host;
    public void Close()
    {
        // Releases any waiting decode with null, and clearing _initialization makes the next
        // decode build a new view.
        _result?.TrySetResult(null);
        _view?.Close();
        _view = null;
        _initialization = null;
    }
    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Model3d && Path.GetExtension(path).ToLowerInvariant() is ".obj" or ".fbx";

    public async Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
    {
        // 128L << 20 is 128 MiB; larger files, or a decoder with no attached host, return null
        // without taking the gate.
        if (_host is null || new FileInfo(path).Length > 128L << 20) return null;
        await _gate.WaitAsync(ct);
        // Either the caller's token or the 30-second budget cancels the read, the initialization
        // wait and the reply wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var data = await File.ReadAllBytesAsync(path, timeout.Token);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var completion = new TaskCompletionSource<DecodeResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The WebView2 is only touched on the UI thread; if the queue rejects the work, null
            // is returned and the finally still releases the gate.
            if (!_host.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    // The first request starts initialization and later requests await the same
                    // task.
                    _initialization ??= InitializeAsync(_host);
                    await _initialization.WaitAsync(timeout.Token);
                    timeout.Token.ThrowIfCancellationRequested();
                    _result = new TaskCompletionSource<DecodeResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // For example, a maxDimension of 1024 renders at 512, and 32 renders at 64.
                    var size = Math.Clamp(maxDimension, 64, 512);
                    _view!.Width = _view.Height = size;
                    _view.UpdateLayout();
                    // The model bytes travel inside the JSON as base64, together with a url under
                    // the virtual origin that carries the extension.
                    _view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "load",
                        id = ++_request,
                        extension,
                        url = Origin + "model" + extension,
                        bytes = Convert.ToBase64String(data),
                        thumbnail = true
                    }));
                    // Whether a reply arrives or the wait times out, a clear message with a new id
                    // is sent, so replies to this load are ignored from then on.
                    try { completion.TrySetResult(await _result.Task.WaitAsync(timeout.Token)); }
                    finally { _view?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "clear", id = ++_request })); _result = null; }
                }
                catch (OperationCanceledException) { completion.TrySetCanceled(timeout.Token); }
                catch (Exception ex) { App.Log("3D thumbnail: " + ex.Message); completion.TrySetResult(null); }
            })) return null;
            // A timeout surfaces here as cancellation and becomes null through the catch filter;
            // only the caller's own cancellation propagates.
            return await completion.Task;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        finally { _gate.Release(); }
    }

    private async Task InitializeAsync(Panel host)
    {
        // Completed by the page's ready message, or failed by initError, a failed navigation or a
        // process crash.
        _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _view = new WebView2 { Width = 384, Height = 384, Opacity = 0, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumnSpan(_view, 4);
        // Inserted at index 0, fully transparent and not hit-testable, so it never takes input.
        host.Children.Insert(0, _view);
        var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null,
            Path.Combine(FileTouchStartupState.DataDirectory, "3DWebView"), null);
        await _view.EnsureCoreWebView2Async(environment);
        var web = _view.CoreWebView2;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.Settings.AreDefaultScriptDialogsEnabled = false;
        // Permissions are denied, new windows are swallowed and navigation is limited to the
        // single index page.
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.NavigationStarting += (_, e) => { if (e.Uri != Origin + "index.html") e.Cancel = true; };
        web.NavigationCompleted += (_, e) => { if (!e.IsSuccess) _ready.TrySetException(new IOException("Не загрузился модуль миниатюр 3D.")); };
        // A crashed renderer also releases any pending request with null and drops the dead view,
        // so the next request builds a new one.
        web.ProcessFailed += (_, _) => { _ready.TrySetException(new IOException("Модуль миниатюр 3D остановился.")); host.Children.Remove(_view); Close(); };
        web.WebMessageReceived += OnMessage;
        // Serves the bundled Assets/ThreeD folder under the virtual host name.
        web.SetVirtualHostNameToFolderMapping("fm-viewer.invalid", Path.Combine(AppContext.BaseDirectory, "Assets", "ThreeD"), CoreWebView2HostResourceAccessKind.DenyCors);
        web.Navigate(Origin + "index.html");
        await _ready.Task;
    }

    private void OnMessage(CoreWebView2 _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages from the viewer page are read.
        if (e.Source != Origin + "index.html") return;
        try
        {
            using var json = JsonDocument.Parse(e.WebMessageAsJson); var root = json.RootElement;
            var type = root.GetProperty("type").GetString();
            if (type == "ready") { _ready!.TrySetResult(); return; }
            if (type == "initError") { _ready!.TrySetException(new IOException("Не удалось запустить модуль миниатюр 3D.")); return; }
            // Replies without the current id are dropped as stale.
            if (!root.TryGetProperty("id", out var id) || id.GetInt32() != _request) return;
            if (type == "error") { _result?.TrySetResult(null); return; }
            if (type != "thumbnail") return;
            var url = root.GetProperty("png").GetString() ?? "";
            // Anything other than a PNG data URL, or longer than 4,194,304 characters, resolves to
            // null.
            if (!url.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || url.Length > 4_194_304) { _result?.TrySetResult(null); return; }
            var bytes = Convert.FromBase64String(url["data:image/png;base64,".Length..]);
            // SkiaSharp decoding confirms the bytes form a readable image and supplies its size;
            // undecodable data gives null.
            using var bitmap = SKBitmap.Decode(bytes);
            _result?.TrySetResult(bitmap is null ? null : new DecodeResult(bytes, bitmap.Width, bitmap.Height));
        }
        catch (Exception ex) { App.Log("3D thumbnail response: " + ex.Message); _result?.TrySetResult(null); }
    }
}
