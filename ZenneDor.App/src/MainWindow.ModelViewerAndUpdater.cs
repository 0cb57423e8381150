/*
 * Provides a WebView2-based 3D model viewer, an in-app updater and embedded-media extraction for
 * this window. The viewer loads a local page and answers the page's model requests itself. It
 * serves files from `_3dModelBaseDirectory` only after path, size and token checks, and it keeps a
 * list of open response streams, which it closes when the requested model changes. `_modelReady`,
 * `_model3DTimeout` and `_model3DGeneration` are shared by the request, navigation and message
 * handlers. The updater re-checks, downloads, verifies, asks the user and launches the installer
 * before closing the window. The media extractor runs one extraction at a time.
 */
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using ZenneDor.Core;
using ZenneDor.Core.Updates;
using ZenneDor.Metadata;
using ZenneDor.Index;
using ZenneDor.Preview;
using WinRT;
using Microsoft.Web.WebView2.Core;
using Windows.UI;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Creates the WebView2 with its own user data folder, routes model requests through the
    /// handler below, disables the browser features, maps the viewer page and navigates to it.
    /// Completes when `_modelReady` completes, faults with the exception set by `ProcessFailed` or
    /// an "error" message, and throws `TimeoutException` after 30 seconds.
    /// </summary>
    private async Task InitializeTokenModelViewerAsync()
    {
        // Asynchronous continuations keep the awaiting code from running inline inside the WebView
        // event handler that completes this source.
        _modelReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _modelWebView = new WebView2 { DefaultBackgroundColor = Color.FromArgb(255, 29, 30, 59) };
        // Index 0 puts the WebView first among the viewport's children, so the panel draws it
        // beneath the others.
        ModelViewport.Children.Insert(0, _modelWebView);
        var environment = await CoreWebView2Environment
            .CreateWithOptionsAsync(null, Path.Combine(FileTouchStartupState.DataDirectory, "3DWebView"), null);
        await _modelWebView.EnsureCoreWebView2Async(environment);
        var core = _modelWebView.CoreWebView2;
        // Only requests whose host matches this pattern reach the handler. The viewer page itself
        // comes from the folder mapping set near the end of this method.
        core.AddWebResourceRequestedFilter("https://fm-model-*.invalid/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = new Uri(e.Request.Uri);
            // The URL path becomes a relative file path, for example "/scene/a%20b.ply" becomes
            // "scene\a b.ply" on Windows.
            var relative = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(_3dModelBaseDirectory))
            {
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                return;
            }

            // `GetFullPath` collapses ".." segments, so a request that climbs out of the base
            // folder fails the prefix test and gets 404. The trailing separator in the prefix
            // stops a sibling folder such as "C:\Models2" from matching "C:\Models"; a base that
            // already ends in one, such as a drive root, is not given a second.
            var baseDirectory = Path.GetFullPath(_3dModelBaseDirectory);
            var file = Path.GetFullPath(Path.Combine(baseDirectory, relative));
            if (!Directory.Exists(Path.TrimEndingDirectorySeparator(baseDirectory)) || !file.StartsWith(Path.EndsInDirectorySeparator(baseDirectory) ? baseDirectory : $"{baseDirectory}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            {
                e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // Any exception from here on, such as a checked overflow or a file that cannot be
            // opened, is turned into a 404 by the final catch.
            try
            {
                var start = uri.Query;
                var byteCount = checked((long)new FileInfo(file).Length);
                // The file's length must equal the size recorded for this relative path. When no
                // size is recorded, the length of the `_3dModelFolder` file is used instead. A
                // mismatch or a non-positive expected size gives 403.
                if (!_model3DSizes.TryGetValue(relative, out var expectedLength))
                    expectedLength = new FileInfo(Path.GetFullPath(_3dModelFolder)).Length;
                if (expectedLength <= 0 || byteCount != expectedLength)
                {
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    return;
                }
                // The "token" query value must equal `_model3DToken` exactly under an ordinal
                // comparison, otherwise the response is 403.
                if (!start.Contains("token=", StringComparison.Ordinal) || !string.Equals(
                        QueryValue(start, "token"),
                        _model3DToken,
                        StringComparison.Ordinal))
                {
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    return;
                }
                var range = QueryValue(start, "range");
                // Takes the text after the first '=' of the first query item that starts with
                // "stop=". It is null when no such item exists and "" when the query is empty.
                var stop = start.Length <= 1 ? "" : start[1..]
                    .Split('&', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(item => item.StartsWith("stop=", StringComparison.Ordinal))
                    ?.Split('=', 2)[1];
                // Requests for ".dll" files are treated as the synchronous decoder. A whole-file
                // request for one is refused above 262,144 bytes, and its stream is wrapped in
                // `TimedStream` further down.
                var isSynchronousDecoder = relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
                var rangeStart = 0L;
                var rangeEnd = byteCount - 1;
                var responseCode = 200;
                var responseReason = "OK";
                var entireDecoder = isSynchronousDecoder && string.IsNullOrEmpty(range);
                if (entireDecoder)
                {
                    if (expectedLength > 262_144) { e.Response = core.Environment.CreateWebResourceResponse(null, 413, "Too Large", ""); return; }
                    rangeEnd = byteCount - 1;
                }
                if (!string.IsNullOrEmpty(range))
                {
                    var value = range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) ? range[6..] : range;
                    var marker = value.IndexOf('-');
                    // Two range forms are accepted. "bytes=0-N" with 0 < N < length keeps status
                    // 200 and only moves the end. "S-" or "S-E" with 0 < S < length and S ≤ E <
                    // length gives 206, but its end comes from the "stop" parameter, or from the
                    // last byte when there is none. Anything else gets 416. Example: a 1000-byte
                    // file with range "bytes=100-" and stop=499 gives start 100, end 499 and 206.
                    var exactEnd = marker > 0 && long.TryParse(value[..marker], out var firstByte) &&
                                   long.TryParse(value[(marker + 1)..], out var lastByte) &&
                                   firstByte == 0 && lastByte > 0 && lastByte < byteCount;
                    var openStart = marker > 0 && long.TryParse(value[..marker], out var requestedStart) &&
                                    requestedStart > 0 && requestedStart < byteCount && (value.Length == marker + 1 ||
                                    (long.TryParse(value[(marker + 1)..], out var requestedStop) &&
                                     requestedStop >= requestedStart && requestedStop < byteCount));
                    if (exactEnd)
                        rangeEnd = long.Parse(value[(marker + 1)..]);
                    else if (openStart)
                    {
                        rangeStart = long.Parse(value[..marker]);
                        if (!string.IsNullOrEmpty(stop) &&
                            (!long.TryParse(stop, out var stopByte) || stopByte < rangeStart || stopByte >= byteCount))
                        {
                            e.Response = core.Environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "");
                            return;
                        }
                        rangeEnd = !string.IsNullOrEmpty(stop) ? long.Parse(stop) : byteCount - 1;
                        responseCode = 206;
                        responseReason = "Partial Content";
                    }
                    else
                    {
                        e.Response = core.Environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "");
                        return;
                    }
                }
                // Both ends are inclusive, so start 100 and end 499 give 400 bytes.
                var length = rangeEnd - rangeStart + 1;
                Stream content = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                content.Position = rangeStart;
                var headers = new List<string>
                {
                    "Content-Security-Policy: sandbox allow-scripts; connect-src 'none'; img-src data: blob:; style-src 'unsafe-inline'; default-src 'none'",
                    "Referrer-Policy: unsafe-url",
                    "Pragma: no-cache",
                    "Access-Control-Allow-Origin: https://fm-viewer.invalid"
                };
                // A non-decoder response that covers less than the whole file is cut to `length`
                // bytes by `LimitedStream`. The x-fm-range-mode header is "arraybuffer" for .ply
                // and .spz and "blob" for every other file type.
                if (!isSynchronousDecoder && (entireDecoder || rangeStart > 0 || rangeEnd != byteCount - 1))
                {
                    var limited = new LimitedStream(content, length);
                    content = limited;
                    var mode = relative.EndsWith(".ply", StringComparison.OrdinalIgnoreCase) ||
                               relative.EndsWith(".spz", StringComparison.OrdinalIgnoreCase) ? "arraybuffer" : "blob";
                    headers.Add($"x-fm-range-mode: {mode}");
                }
                if (isSynchronousDecoder)
                    content = new TimedStream(content, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
                var relativeModel = Path.GetRelativePath(_3dModelBaseDirectory, file);
                // `_activeModel3DResponses` is only changed between `Wait` and `Release`. When
                // this request is for a different model than `_activeModelRelative`, every other
                // registered stream is disposed and removed, and IO or disposal errors are
                // ignored. Switching models therefore ends the streams still open for the previous
                // one.
                _model3DResponses.Wait();
                try
                {
                    _activeModel3DResponses.Add(content);
                    if (!string.Equals(_activeModelRelative, relativeModel, StringComparison.Ordinal))
                    {
                        foreach (var old in _activeModel3DResponses.Where(item => !ReferenceEquals(item, content)).ToArray())
                        { try { old.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { } _activeModel3DResponses.Remove(old); }
                        _activeModelRelative = relativeModel;
                    }
                }
                finally { _model3DResponses.Release(); }
                // The headers go to WebView2 as one string with one header per line.
                e.Response = core.Environment.CreateWebResourceResponse(content.AsRandomAccessStream(), responseCode, responseReason,
                    string.Join('\n', headers));
            }
            catch { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); }
        };
        LockDownModelViewer(core);
        // Fires whether or not the navigation succeeded. `TrySetResult` does nothing if
        // `_modelReady` is already completed or faulted.
        core.NavigationCompleted += (_, e) => _modelReady?.TrySetResult();
        // When the browser process fails, the load timeout is dropped and a pending wait on
        // `_modelReady` faults with a restart message.
        core.ProcessFailed += (_, _) =>
        {
            _model3DTimeout?.Dispose();
            _model3DTimeout = null;
            _modelReady?.TrySetException(new InvalidOperationException("Окно просмотра 3D остановлено системой. Перезапустите FileTouch для просмотра модели."));
        };
        core.WebMessageReceived += (sender, e) =>
        {
            // A message is acted on only while the current source is a model viewer and
            // `_loading3DModel` equals `_model3DGeneration`. Messages from a superseded load start
            // a cleanup instead.
            if (_source is not { ModelViewer: true } || _loading3DModel is not { } modelGeneration || modelGeneration != _model3DGeneration)
            {
                _ = CleanupModel3DViewerAsync();
                return;
            }
            try
            {
                // "ready" stops the timeout and loads point-cloud statistics. "fm3dProgress"
                // passes the raw JSON text of "value". "error" faults `_modelReady` with the
                // page's message, or with a default when the message is missing or not a string.
                // Malformed JSON or a missing "type" is swallowed.
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                if (document.RootElement.GetProperty("type").GetString() == "ready")
                {
                    _model3DTimeout?.Dispose();
                    _model3DTimeout = null;
                    TryLoadPointCloudStatistics(_3dModelBaseDirectory);
                }
                else if (document.RootElement.GetProperty("type").GetString() == "fm3dProgress" && document.RootElement.TryGetProperty("value", out var progress))
                    update3dProgress(progress.GetRawText());
                else if (document.RootElement.GetProperty("type").GetString() == "error")
                {
                    var message = document.RootElement.TryGetProperty("message", out var value) &&
                                  value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? "3D-модель не прошла проверку. FileTouch отключил просмотр."
                        : "3D-модель не прошла проверку. FileTouch отключил просмотр.";
                    _model3DTimeout?.Dispose();
                    _model3DTimeout = null;
                    _modelReady?.TrySetException(new InvalidOperationException(message));
                }
            }
            catch { }
        };
        // The viewer page and its assets come from Assets\ThreeD under the app folder, with
        // cross-origin access to this host denied.
        core.SetVirtualHostNameToFolderMapping("fm-viewer.invalid",
            Path.Combine(AppContext.BaseDirectory, "Assets", "ThreeD"), CoreWebView2HostResourceAccessKind.DenyCors);
        core.Navigate("https://fm-viewer.invalid/index.html");
        // `WaitAsync` stops waiting after 30 seconds, but `_modelReady` itself stays pending and
        // can still complete later.
        await _modelReady.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>Shared by both viewer hosts: the page runs with the browser features off.</summary>
    private static void LockDownModelViewer(CoreWebView2 core)
    {
        // Context menus, dev tools, accelerator keys, zoom, the status bar and script dialogs are
        // all turned off for the viewer.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        // Every permission request is denied and new windows are suppressed. Navigation is allowed
        // only to the exact viewer page URL.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.NavigationStarting += (_, e) => { if (!string.Equals(e.Uri, "https://fm-viewer.invalid/index.html", StringComparison.Ordinal)) e.Cancel = true; };
    }

    /// <summary>
    /// `_updateBusy` blocks a second run, and `UpdateWorkInProgress` is checked before starting,
    /// after the download and after the confirmation dialog. The manifest passed in is replaced by
    /// a fresh check, so only what the server currently offers is downloaded.
    /// </summary>
    private async Task InstallFileTouchUpdateAsync(BetaUpdateManifest manifest, TextBlock status, ProgressBar progress)
    {
        if (_updateBusy) { status.Text = "Другая проверка или загрузка обновления ещё выполняется."; return; }
        if (UpdateWorkInProgress) { status.Text = "Дождитесь завершения текущей операции и повторите установку."; return; }
        _updateBusy = true;
        progress.Visibility = Visibility.Visible;
        progress.Value = 0;
        try
        {
            // Redirects are not followed, and the 20-minute timeout bounds each request, including
            // the whole download.
            using var updateHttpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromMinutes(20)
            };
            status.Text = "Проверка последней версии…";
            var updater = new FileTouchUpdater(updateHttpClient);
            var freshManifest = await updater.CheckAsync(App.DisplayVersion, _updateLifetime.Token);
            // A null result means no newer version exists, and the method returns before anything
            // is downloaded.
            if (freshManifest is null) { status.Text = "Установлена актуальная версия."; return; }
            manifest = freshManifest;
            var updatesDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SampleVendor", "FileTouch", "Updates");
            status.Text = $"Загрузка версии {manifest.Version}…";
            var installer = await updater.DownloadAsync(manifest, App.DisplayVersion, updatesDirectory,
                new Progress<double>(value => progress.Value = Math.Clamp(value, 0, 100)), _updateLifetime.Token);
            // A verification failure throws before any prompt. The catch reports
            // `InvalidDataException` with its own message.
            await FileTouchUpdater.VerifyAsync(installer, manifest, _updateLifetime.Token);
            if (UpdateWorkInProgress)
            {
                status.Text = "Обновление загружено. Завершите текущую операцию и повторите установку.";
                return;
            }
            // Nested dialogs are host-coupled in this WinUI version. Closing the
            // checked settings surface before prompting for installation avoids
            // exposing an unusable ContentDialog XamlRoot.
            var settingsDialog = _settingsDialog;
            if (settingsDialog is not null)
            {
                // The closed task is read before `Hide`, so the `await` waits for this particular
                // dialog to finish closing.
                var settingsClosed = _settingsDialogClosed;
                settingsDialog.Hide();
                if (settingsClosed is not null) await settingsClosed;
            }
            ContentDialog dialog = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Установить обновление FileTouch?",
                Content = "FileTouch закроется для установки. Сохраните изменения и закройте остальные окна FileTouch.",
                PrimaryButtonText = "Закрыть и установить",
                CloseButtonText = "Позже",
                DefaultButton = ContentDialogButton.Close
            };
            StyleFmDialog(dialog);
            // Only the primary button continues. Closing the dialog or pressing the default
            // "later" button postpones the update.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) { status.Text = "Обновление отложено."; return; }
            if (UpdateWorkInProgress)
            {
                status.Text = "Дождитесь завершения текущей операции.";
                return;
            }
            // The window closes only after the launcher has started. If starting it throws, the
            // window stays open and the catch shows the failure.
            await StartUpdateLauncherAsync(installer, manifest, updatesDirectory);
            TrustedUpdateShutdown = true;
            Close();
        }
        catch (Exception ex)
        {
            status.Text = ex is InvalidDataException
                ? "Проверка установщика не пройдена. Обновление не установлено."
                : "Не удалось подготовить обновление. Повторите попытку позже.";
            // Only the exception type name is logged.
            App.Log("update install: " + ex.GetType().Name);
        }
        finally
        {
            // Runs on every path, including the early returns, so the busy flag is always cleared
            // and the progress bar is always hidden.
            _updateBusy = false;
            progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Requires a Pro licence for "extract_media". It returns silently while another extraction is
    /// running, when nothing or a folder is selected, or when the extractor does not support the
    /// selected file.
    /// </summary>
    private async void OnExtractMedia(object sender, RoutedEventArgs e)
    {
        if (!_services.CanUsePro("extract_media"))
        {
            ShowOperationFeedback("Извлечение медиа доступно в Pro и Pro Trial. Проверьте лицензию в настройках.", false);
            return;
        }
        if (_mediaExtractionCts is not null ||
            _selected?.Entry is not { IsFolder: false } source || !_services.MediaExtractor.Supports(source.FullName)) return;

        using var cancellation = new CancellationTokenSource();
        // A non-null `_mediaExtractionCts` is what blocks a second start above until the `finally`
        // clears it.
        _mediaExtractionCts = cancellation;
        UpdateExtractMediaState();
        ShowOperationFeedback("Извлечение медиа…", true);
        string message;
        try
        {
            if (!File.Exists(source.FullName))
                throw new FileNotFoundException("Исходный файл не найден.", source.FullName);
            // The output folder sits beside the source, for example "C:\Docs\report.docx" gives
            // "C:\Docs\report_Media".
            var output = Path.Combine(Path.GetDirectoryName(source.FullName)!, Path.GetFileNameWithoutExtension(source.FullName) + "_Media");
            var result = await _services.MediaExtractor.ExtractEmbeddedMediaAsync(source.FullName, output, cancellation.Token);
            message = result.FileCount == 0
                ? "Встроенных медиафайлов нет."
                : $"Извлечено файлов: {result.FileCount}\n{result.OutputDirectory}";
            // The folder view is refreshed only when files were written.
            if (result.FileCount > 0) await _vm.RefreshFolderAsync();
        }
        catch (OperationCanceledException) { return; }
        catch (FileNotFoundException)
        {
            message = "Исходный файл не найден.";
        }
        catch (InvalidDataException ex)
        {
            // The full exception is logged for corrupt or unsafe documents. The user only sees a
            // fixed message.
            App.Log("extract media: " + ex);
            message = "Документ повреждён или содержит небезопасные пути медиа. Извлечение не выполнено.";
        }
        catch (Exception ex) { App.Log("extract media: " + ex); message = "Не удалось извлечь медиа: " + ex.Message; }
        finally
        {
            _mediaExtractionCts = null;
            // On cancellation the `finally` still clears the field but skips the state update and
            // the feedback. The check after it also suppresses the result dialog when cancellation
            // was requested after the extraction had finished.
            if (!cancellation.IsCancellationRequested)
            {
                UpdateExtractMediaState();
                ShowOperationFeedback("Извлечение медиа завершено", false);
            }
        }
        if (cancellation.IsCancellationRequested) return;
        // The result dialog opens only after the `finally`, so the extract action's state has
        // already been restored when it appears.
        ContentDialog dialog = new()
        {
            Title = "Извлечение медиа",
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Закрыть",
            XamlRoot = Root.XamlRoot
        };
        StyleFmDialog(dialog);
        await dialog.ShowAsync();
    }
}
