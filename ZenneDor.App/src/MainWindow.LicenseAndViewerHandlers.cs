/*
 * Runs the licence dialogs' actions with busy and error states, turns menu clicks into new items,
 * and serves one folder's files to the embedded 3D viewer while relaying its messages back to the
 * window. Every licence handler routes its session call through RunLicenseActionAsync or RunAsync.
 * These set busy, await the call, turn any failure into display text, and then always clear the
 * key box and refresh button state. ModelViewerHandlers shares window state: _modelReady settles
 * once on the viewer's ready or failure, _modelRequest picks out replies to the latest load, and
 * _modelDirectory bounds which files the viewer can fetch.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Core;
using ZenneDor.Core.Licensing;
using Windows.Storage;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class du
    {
        public MainWindow ahj;
        public FmLicenseSession session;
        public PasswordBox key;
        public bool busy;
        public string? actionError;
        /// <summary>Redraws the dialog from busy and actionError.</summary>
        public Action aho;
        internal async void Refresh_Click(object _, RoutedEventArgs e) =>
            await RunLicenseActionAsync(() => session.RefreshAsync(false, default));

        internal async void Deactivate_Click(object _, RoutedEventArgs e) =>
            await RunLicenseActionAsync(() => session.DeactivateAsync(default));

        /// <summary>
        /// Runs one licence session call. busy is raised and the old error cleared before the
        /// await, and aho runs both before and after it. A failure is stored in actionError instead
        /// of propagating, and only the exception's type name is logged. The finally block runs on
        /// success and failure alike, so the key box is always emptied.
        /// </summary>
        internal async Task RunLicenseActionAsync(Func<Task> action)
        {
            busy = true;
            actionError = null;
            aho();
            try
            {
                await action();
            }
            catch (Exception error)
            {
                actionError = MainWindow.LicenseActionError(error);
                App.Log("license action: " + error.GetType().Name);
            }
            finally
            {
                busy = false;
                key.Password = "";
                aho();
                ahj.UpdateExtractMediaState();
            }
        }
    }

    /// <summary>
    /// Holds the controls and session for the startup licence dialog so that its handlers share one
    /// busy flag.
    /// </summary>
    private sealed class StartupLicenseDialogState
    {
        public bool busy;
        public PasswordBox key;
        public Button free;
        public Button activate;
        public Button trial;
        public FmLicenseSession session;
        public MainWindow window;
        public ContentDialog dialog;
        public TextBlock error;

        internal void Dialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            // Keeps the dialog open while an activation or trial call is still awaited.
            if (busy) e.Cancel = true;
        }

        internal void UpdateButtons()
        {
            key.IsEnabled = free.IsEnabled = !busy;
            // Activate needs a typed key, and trial is enabled only when the session reports that
            // one can start; while busy, every input is disabled.
            activate.IsEnabled = !busy && key.Password.Length > 0;
            trial.IsEnabled = !busy && session.CanStartTrial;
        }

        /// <summary>
        /// Records the startup step as done before hiding, so both the free path and a successful
        /// action end the same way.
        /// </summary>
        internal void Complete()
        {
            window._services.Settings.Set("licensing.fm-staging-20261014.schema3.startup.completed", "1");
            dialog.Hide();
        }

        internal void Key_PasswordChanged(object sender, RoutedEventArgs e) => UpdateButtons();

        internal void Free_Click(object sender, RoutedEventArgs e) => Complete();

        internal async void Activate_Click(object _, RoutedEventArgs e) =>
            await RunAsync(() => session.ActivateAsync(key.Password, App.DisplayVersion, default));

        internal async void Trial_Click(object _, RoutedEventArgs e) =>
            await RunAsync(() => session.TrialAsync(App.DisplayVersion, null, default));

        internal async Task RunAsync(Func<Task> action)
        {
            busy = true;
            error.Visibility = Visibility.Collapsed;
            UpdateButtons();
            try
            {
                await action();
                // busy is cleared before Complete, so Dialog_Closing does not cancel the hide that
                // Complete starts.
                busy = false;
                Complete();
            }
            catch (Exception failure)
            {
                error.Text = MainWindow.LicenseActionError(failure);
                error.Visibility = Visibility.Visible;
                App.Log("startup license action: " + failure.GetType().Name);
            }
            finally
            {
                busy = false;
                key.Password = "";
                UpdateButtons();
                window.UpdateExtractMediaState();
            }
        }
    }

    /// <summary>
    /// One instance per menu entry, carrying the kind and label that its click forwards to
    /// CreateNewItemAsync.
    /// </summary>
    private sealed class NewItemCommand
    {
        public string kind;
        public string label;
        public MainWindow window;

        internal async void Item_Click(object _, RoutedEventArgs e) =>
            await window.CreateNewItemAsync(kind, label);
    }

    private sealed class ModelViewerHandlers
    {
        public MainWindow window;
        public CoreWebView2Environment environment;

        internal void NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failure is handled here; success still waits for the viewer's "ready" message
            // to settle _modelReady.
            if (!e.IsSuccess) window._modelReady.TrySetException(new IOException("Не загрузился модуль 3D: " + e.WebErrorStatus.ToString()));
        }

        internal void ProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
        {
            window.ModelStatus.Text = "Модуль 3D остановился. Перезапустите FM и попробуйте облегчённую модель.";
            window.ModelStatus.Visibility = Visibility.Visible;
            window.FitButton.IsEnabled = false;
        }

        internal void WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any other origin are ignored before parsing.
            if (!e.Source.StartsWith(ViewerOrigin, StringComparison.Ordinal)) return;
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            var type = root.GetProperty("type").GetString();
            // "ready" and "initError" settle _modelReady; because TrySet is used, a second report
            // after the first is ignored.
            if (type == "ready")
            {
                window._modelReady.TrySetResult();
                return;
            }
            if (type == "initError")
            {
                window._modelReady.TrySetException(new IOException(root.GetProperty("message").GetString()));
                return;
            }
            // Replies for an older load are dropped; if _modelRequest is 3, a "loaded" with id 2
            // changes nothing.
            if (!root.TryGetProperty("id", out var id) || id.GetInt32() != window._modelRequest) return;
            if (type == "loaded")
            {
                window.ModelStatus.Visibility = Visibility.Collapsed;
                window.FitButton.IsEnabled = true;
                var entry = window._selected?.Entry;
                // After a successful load, the selected entry's thumbnail is refreshed only when
                // it is still a 3D model.
                if (entry is not null && entry.Kind == FileKind.Model3d) window._vm.RefreshFileThumbnail(entry.FullName);
            }
            else if (type == "error")
            {
                window.ModelStatus.Text = "Не удалось показать 3D. " + root.GetProperty("message").GetString();
                window.ModelStatus.Visibility = Visibility.Visible;
                window.FitButton.IsEnabled = false;
            }
        }

        internal async void WebResourceRequested(CoreWebView2 _, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The deferral keeps the request open across the awaits below, and the finally block
            // always completes it.
            var deferral = e.GetDeferral();
            try
            {
                var uri = new Uri(e.Request.Uri);
                var directory = window._modelDirectory;
                // Other hosts, no current folder or non-GET methods get a 404 with the same CORS
                // and no-store headers.
                if (uri.Host != window._modelHost || directory is null || e.Request.Method != "GET")
                {
                    e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: https://fm-viewer.invalid\r\nCache-Control: no-store\r\n");
                    return;
                }
                var relativePath = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                // GetFullPath resolves "..", so a request for "/..%2Fx.bin" under C:\m becomes
                // C:\x.bin and fails the prefix check below. The trailing separator keeps a
                // sibling such as C:\m2 from matching C:\m.
                var fullPath = Path.GetFullPath(Path.Combine(directory, relativePath));
                if (!fullPath.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "Access-Control-Allow-Origin: https://fm-viewer.invalid\r\nCache-Control: no-store\r\n");
                    return;
                }
                var file = await StorageFile.GetFileFromPathAsync(fullPath);
                var stream = await file.OpenReadAsync();
                e.Response = environment.CreateWebResourceResponse(stream, 200, "OK", "Access-Control-Allow-Origin: https://fm-viewer.invalid\r\nCache-Control: no-store\r\nContent-Type: application/octet-stream\r\n");
            }
            catch (Exception error)
            {
                App.Log("3D file request: " + error.Message);
                e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: https://fm-viewer.invalid\r\nCache-Control: no-store\r\n");
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed partial class ec
    {
        public MainWindow window;
        public FileEntry[] entries;
    }
}
