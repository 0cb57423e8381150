/*
 * Window-side handlers for clipboard cut and paste, the keyboard shortcuts of the file area,
 * undoing the latest file-history batch, transfer name-clash prompts, update checks and installs,
 * and keeping the scroll position and selection when the file view reloads. Transfers and undo
 * share the _transferInProgress flag, which blocks a second operation and also feeds
 * UpdateWorkInProgress. Update work runs under _updateLifetime, so cancelling that token stops
 * downloads and the launcher handshake. View-position handlers hang off the view model's reload
 * events, and _positionGeneration makes any restore that was queued before a newer reload do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenneDor.Core;
using ZenneDor.Core.Updates;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Puts the entries' full paths on the system clipboard with the move flag set, so a later
    /// paste moves them instead of copying. An empty selection does nothing, and any failure is
    /// shown as status text and feedback instead of being thrown.
    /// </summary>
    private async Task CutFilesAsync(FileEntry[] entries)
    {
        if (entries.Length == 0) return;

        try
        {
            await FileClipboard.SetAsync(
                WinRT.Interop.WindowNative.GetWindowHandle(this),
                entries.Select(entry => entry.FullName),
                move: true);
            StatusText.Text = $"Вырезано в буфер: {entries.Length}. Откройте папку назначения и нажмите Ctrl+V.";
            ShowOperationFeedback($"Для перемещения: {entries.Length} · Ctrl+V — вставить");
        }
        catch (Exception exception)
        {
            StatusText.Text = $"Не удалось вырезать: {exception.Message}";
            ShowOperationFeedback("Не удалось вырезать в буфер");
        }
    }

    private MenuFlyoutItem CreatePasteItem(string destination)
    {
        var item = new MenuFlyoutItem { Text = "Вставить", KeyboardAcceleratorTextOverride = "Ctrl+V" };
        // Reading the clipboard can throw, for example while another process holds it, so any
        // failure leaves the item disabled. It is also disabled while a transfer runs.
        try { item.IsEnabled = !_transferInProgress && (FileClipboard.HasFiles || FileClipboard.HasVirtualFiles || Clipboard.GetContent().Contains(StandardDataFormats.StorageItems)); }
        catch { item.IsEnabled = false; }
        // The destination is fixed when the menu is built, so the paste goes to the folder the
        // menu was opened for even if the view has moved on.
        item.Click += async (_, _) => await PasteFilesAsync(destination);
        return item;
    }

    /// <summary>
    /// Hands virtual (stream-backed) clipboard content to the shell for the given folder and then
    /// refreshes the view. Cached folder sizes for the destination are invalidated on failure as
    /// well before the exception is rethrown, and the transfer flag is always cleared.
    /// </summary>
    private async Task PasteVirtualFilesAsync(string destination)
    {
        _transferInProgress = true;
        try
        {
            ShowOperationFeedback("Копирование из удалённого буфера…", true);
            ShellDropSession.PasteVirtualFiles(destination);
            MainViewModel.InvalidateFolderSizes(destination);
            await _vm.RefreshFolderAsync();
            ShowOperationFeedback("Удалённый буфер передан Windows для копирования");
        }
        catch
        {
            MainViewModel.InvalidateFolderSizes(destination);
            throw;
        }
        finally { _transferInProgress = false; }
    }

    private MenuFlyoutItem CreateMoveItem(FileEntry[] entries)
    {
        var item = new MenuFlyoutItem { Text = "Переместить…" };
        item.Click += async (_, _) => await ShowMoveAsync(entries);
        return item;
    }

    private async void OnFileCommandKey(object sender, KeyRoutedEventArgs e)
    {
        // Walks up from the focused element: focus in any text entry or dialog leaves the key to
        // that control, and reaching FileArea marks the key as meant for the file views.
        var focused = FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject;
        var inFiles = false;
        for (var node = focused; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is TextBox or PasswordBox or AutoSuggestBox or RichEditBox or ContentDialog) return;
            if (node == FileArea) inFiles = true;
        }

        if (Root.XamlRoot.Content is null) return;
        var control = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Outside the file area only Ctrl+V goes on, so pasting still works when focus is
        // elsewhere in the window.
        if (!inFiles && (!control || e.Key != Windows.System.VirtualKey.V)) return;
        var view = FileGrid.Visibility == Visibility.Visible ? (ListViewBase)FileGrid : FileList;
        var entries = view.SelectedItems.OfType<FileItemViewModel>().Select(item => item.Entry).ToArray();
        // The computer view has no real files to act on, so only Ctrl+Z (undo) is handled there.
        if (_vm.IsComputer && (!control || e.Key != Windows.System.VirtualKey.Z)) return;
        // Pattern combinators bind to the is operator, so this reads as control held and the key
        // being one of C, V, X or Z.
        if (control && e.Key is Windows.System.VirtualKey.C or Windows.System.VirtualKey.V or Windows.System.VirtualKey.X or Windows.System.VirtualKey.Z)
        {
            e.Handled = true;
            if (e.Key == Windows.System.VirtualKey.C) await CopyFilesAsync(entries);
            else if (e.Key == Windows.System.VirtualKey.X) await CutFilesAsync(entries);
            else if (e.Key == Windows.System.VirtualKey.Z) await UndoMoveAsync();
            else await PasteFilesAsync(_vm.CurrentPath);
        }
        else if (e.Key == Windows.System.VirtualKey.F2 && !control)
        {
            e.Handled = true;
            // A single selected item is renamed in place, while zero or several selected items
            // open the rename dialog.
            if (entries.Length == 1) BeginInlineRename(entries[0]);
            else await ShowRenameAsync(entries);
        }
        else if (e.Key == Windows.System.VirtualKey.Delete && !control)
        {
            e.Handled = true;
            // Holding Shift with Delete is passed as the second argument, read from the current
            // keyboard state at the moment the key is handled.
            await DeleteFilesAsync(entries, InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down));
        }
    }

    /// <summary>
    /// Reverts the latest history batch, doing nothing while a transfer runs. Every item is
    /// validated first, so one stale item stops the whole undo before anything changes. Items are
    /// then undone newest first, so later steps that built on earlier ones are unwound in the right
    /// order.
    /// </summary>
    private async Task UndoMoveAsync()
    {
        var batch = _transferInProgress ? null : _services.FileHistory.Latest;
        if (batch is null) return;
        _transferInProgress = true;
        var completed = new List<FileUndoItem>();
        try
        {
            foreach (var item in batch.Items)
                await Task.Run(() => FileOperationHistory.Validate(item));
            var current = _vm.CurrentPath;
            foreach (var item in batch.Items.Reverse())
            {
                if (item.Kind == FileUndoKind.Move)
                {
                    await Task.Run(() => FileOperationHistory.RestoreMove(item));
                    completed.Add(item);
                    // When a moved folder holds the open path, the path is rewritten. For example,
                    // undoing C:\A\B moved back to C:\X\B turns the open path C:\A\B\sub into
                    // C:\X\B\sub. The added backslash stops C:\A\Bob from matching C:\A\B.
                    RemapRenamedPath(item.Current, item.Original);
                    if (current.Equals(item.Current, StringComparison.OrdinalIgnoreCase)
                        || current.StartsWith(item.Current + '\\', StringComparison.OrdinalIgnoreCase))
                        current = item.Original + current[item.Current.Length..];
                }
                else if (item.Kind == FileUndoKind.Created)
                {
                    FileOperationHistory.Validate(item);
                    await RecycleCreatedItemAsync(item.Current);
                    completed.Add(item);
                }
                else
                {
                    RestoreRecycleItem(item);
                    completed.Add(item);
                }
            }
            // Both the old and new location of every item are invalidated, because sizes on both
            // sides may have changed.
            MainViewModel.InvalidateFolderSizes(batch.Items.SelectMany(item => new[] { item.Original, item.Current }).ToArray());
            _vm.RefreshSidebar();
            RebuildWorkLocations();
            // Navigating without adding history keeps the undo from showing up as a back step.
            if (current != _vm.CurrentPath) _vm.NavigateTo(current, pushHistory: false, preserveSearch: false);
            else _vm.Reload();
            StatusText.Text = $"Отменено ({batch.Label}): {completed.Count} из {batch.Items.Count}";
        }
        catch (Exception exception)
        {
            MainViewModel.InvalidateFolderSizes(batch.Items.SelectMany(item => new[] { item.Original, item.Current }).ToArray());
            await ShowTransferErrorAsync($"Отменено: {completed.Count}. Не удалось завершить отмену: {exception.Message}");
            _vm.Reload();
        }
        finally
        {
            // Runs on success and on failure, so history learns exactly which items were undone,
            // even a partial set.
            _services.FileHistory.CompleteUndo(batch, completed);
            _transferInProgress = false;
        }
    }

    /// <summary>
    /// Sends a path created by an earlier operation to the recycle bin, using the directory check
    /// to pick folder or file handling. The work is synchronous, and the returned task is already
    /// complete.
    /// </summary>
    private Task RecycleCreatedItemAsync(string path)
    {
        ShellRecycle.Delete(path, Directory.Exists(path), WinRT.Interop.WindowNative.GetWindowHandle(this));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from transfer code that may run off the UI thread. The prompt is queued on the
    /// window's dispatcher, and the returned task finishes when a choice is made.
    /// RunContinuationsAsynchronously keeps the transfer's continuation from running inline inside
    /// the UI callback that sets the result.
    /// </summary>
    private Task<TransferConflictAction> ResolveTransferConflictAsync(
        TransferItem item,
        Dictionary<(bool IsDirectory, bool KeepBoth), TransferConflictAction> choices,
        CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<TransferConflictAction>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the dispatcher no longer accepts work (the window is closing), the task fails with a
        // cancellation instead of hanging forever.
        if (!DispatcherQueue.TryEnqueue(() => _ = ResolveAsync()))
            completion.SetException(new OperationCanceledException("Окно закрыто."));
        return completion.Task;

        async Task ResolveAsync()
        {
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }
            TransferConflictAction selected;
            // A saved preference of skip or replace answers without a dialog and records the
            // choice in choices. Any other value falls through to asking the user.
            if (_services.Settings.ConflictPreference is "skip" or "replace")
            {
                selected = _services.Settings.ConflictPreference == "skip" ? TransferConflictAction.Skip : TransferConflictAction.Replace;
                choices[(item.IsFolder, selected == TransferConflictAction.Replace)] = selected;
                completion.TrySetResult(selected);
                return;
            }
            try
            {
                selected = await ShowConfirmAsync(
                    item.IsFolder ? "Папка уже существует" : "Файл уже существует",
                    $"В папке назначения уже есть {(item.IsFolder ? "папка" : "файл")} «{item.Name}».",
                    "Оставить обе",
                    "Обычный", "Пропустить", "Заменить",
                    destructiveCommand: false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled dialog cancels the transfer, as in ConflictAsync; a failed one skips
                // the item and is also shown in the status bar. Either way the existing item is
                // kept and the transfer is never left waiting.
                selected = TransferConflictAction.Cancel;
            }
            catch (Exception exception)
            {
                selected = TransferConflictAction.Skip;
                StatusText.Text = "Не удалось показать выбор конфликта: " + exception.Message;
            }
            completion.TrySetResult(selected);
        }
    }

    /// <summary>
    /// Startup update check that runs at most once at a time, guarded by _updateBusy. Redirects are
    /// turned off and each request times out after 20 seconds. Any error is only logged by
    /// exception type name. When an update exists, a notice with an install button is pinned to the
    /// top right of the root grid.
    /// </summary>
    private async Task CheckStartupUpdateAsync()
    {
        if (!FmClientLicensing.UpdatesEnabled || _updateBusy) return;
        _updateBusy = true;
        try
        {
            using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(20) };
            var available = await new FileTouchUpdater(http).CheckAsync(App.DisplayVersion, _updateLifetime.Token);
            if (available is null || _updateLifetime.IsCancellationRequested) return;
            var status = new TextBlock { Text = "Доступна версия " + available.Version, TextWrapping = TextWrapping.Wrap };
            var progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
            var install = new Button
            {
                Content = "Загрузить и установить",
                Style = (Style)Application.Current.Resources["ZennedorPrimaryButton"]
            };
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(status);
            content.Children.Add(progress);
            content.Children.Add(install);
            var notice = new InfoBar
            {
                IsOpen = true,
                Title = "Обновление FileTouch",
                Content = content,
                Background = (Brush)Application.Current.Resources["ZennedorSurfaceBrush"],
                Foreground = (Brush)Application.Current.Resources["ZennedorTextBrush"],
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12),
                MaxWidth = 420
            };
            // Spanning four columns and a high z-index keep the notice above the main layout in
            // the root grid.
            Grid.SetColumnSpan(notice, 4);
            Canvas.SetZIndex(notice, 100);
            Root.Children.Add(notice);
            // This handler runs after the method has returned and its using client is disposed, so
            // it builds its own client.
            install.Click += async (_, _) =>
            {
                installInProgress = true;
                install.IsEnabled = false;
                progress.Visibility = Visibility.Visible;
                try
                {
                    using var installHttp = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
                    { Timeout = TimeSpan.FromSeconds(20) };
                    using var work = CancellationTokenSource.CreateLinkedTokenSource(_updateLifetime.Token);
                    // Downloads get a 15-minute cap on top of window-lifetime cancellation, and
                    // each version downloads into its own folder under the state directory.
                    work.CancelAfter(TimeSpan.FromMinutes(15));
                    var directory = Path.Combine(FmClientLicensing.StateDirectory, "updates", available.Version);
                    var installer = await new FileTouchUpdater(installHttp).DownloadVerifiedAsync(available,
                        new Progress<double>(value => progress.Value = value * 100), directory, work.Token);
                    await StartUpdateLauncherAsync(installer, available, directory);
                    // The flag is set before the close is queued, so the shutdown path can tell
                    // the exit was started by an update. The close only happens if the window is
                    // still visible.
                    TrustedUpdateShutdown = true;
                    DispatcherQueue.TryEnqueue(() => { if (IsVisible) Close(); });
                }
                catch (Exception exception)
                {
                    installInProgress = false;
                    // After window-lifetime cancellation the notice is left as it is. Otherwise
                    // the button comes back and the error text replaces the status.
                    if (_updateLifetime.IsCancellationRequested) return;
                    install.IsEnabled = true;
                    progress.Visibility = Visibility.Collapsed;
                    status.Text = exception.Message;
                }
            };
        }
        catch (Exception exception) { App.Log("automatic update check: " + exception.GetType().Name); }
        finally { _updateBusy = false; }
    }

    /// <summary>
    /// True while any transfer, delete, other operation or inline rename is active.
    /// </summary>
    private bool UpdateWorkInProgress => _transferInProgress || _deleteInProgress || _operationInProgress
        || _cancelInlineRename is not null;

    /// <summary>
    /// Starts the update launcher and waits until it confirms it is running. The launcher is copied
    /// out of the application directory into a new random subfolder, so it does not run from the
    /// application's own copy. It then gets the installer path, this process's id and UTC start
    /// ticks, the expected size and SHA-256, and the name of a private pipe.
    /// </summary>
    private async Task StartUpdateLauncherAsync(string installer, BetaUpdateManifest manifest, string directory)
    {
        var launcherDirectory = Path.Combine(directory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(launcherDirectory);
        var launcher = Path.Combine(launcherDirectory, "FileTouch.UpdateLauncher.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FileTouch.UpdateLauncher.exe"), launcher);
        var pipeName = "FileTouch.Update." + Guid.NewGuid().ToString("N");
        // A single-instance pipe limited to the current user, with a random name, is the only
        // channel to the child.
        await using var pipe = new System.IO.Pipes.NamedPipeServerStream(
            pipeName, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
            System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
        using var parent = System.Diagnostics.Process.GetCurrentProcess();
        var start = new System.Diagnostics.ProcessStartInfo(launcher)
        { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[]
        {
            installer,
            parent.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            parent.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            manifest.Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
            manifest.Sha256,
            pipeName
        }) start.ArgumentList.Add(argument);
        using var child = System.Diagnostics.Process.Start(start)
            ?? throw new IOException("Не удалось запустить помощник обновления.");
        // The whole handshake must finish within 20 seconds or when the window lifetime ends,
        // whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_updateLifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var ready = new byte[1];
        await pipe.WaitForConnectionAsync(timeout.Token);
        await pipe.ReadExactlyAsync(ready, timeout.Token);
        // Handshake: the child must connect and send the byte 1. Any other value throws, and on
        // success one byte 1 is sent back and flushed. Disposing the child Process object here
        // only releases its handle.
        if (ready[0] != 1) throw new IOException("Помощник обновления не готов.");
        await pipe.WriteAsync(new byte[] { 1 }, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
    }

    /// <summary>
    /// Adds an update section to a settings panel when updates are enabled. The local available is
    /// shared by both handlers: a check sets it or clears it, and install works only on what the
    /// last successful check found.
    /// </summary>
    private void AddFileTouchUpdates(StackPanel container)
    {
        if (!FmClientLicensing.UpdatesEnabled) return;
        var panel = new StackPanel { Spacing = 10 };
        var status = SettingsText("Версия " + App.DisplayVersion, dim: true);
        panel.Children.Add(status);
        var check = new Button { Content = "Проверить обновления" };
        panel.Children.Add(check);
        var install = new Button { Content = "Загрузить и установить", Visibility = Visibility.Collapsed };
        panel.Children.Add(install);
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        panel.Children.Add(progress);
        container.Children.Add(new Expander { Header = "Обновления FileTouch · beta", Content = panel });
        BetaUpdateManifest? available = null;
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            // Each check hides install and progress first, so a stale result cannot be installed
            // while the new check runs.
            install.Visibility = Visibility.Collapsed;
            progress.Visibility = Visibility.Collapsed;
            progress.Value = 0;
            try
            {
                using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(20) };
                var manifest = await new FileTouchUpdater(http).CheckAsync(App.DisplayVersion, _updateLifetime.Token);
                available = manifest;
                status.Text = manifest is null
                    ? "Установлена последняя версия · " + App.DisplayVersion
                    : "Доступна версия " + manifest.Version;
                install.Visibility = manifest is null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception exception) { available = null; status.Text = "Не удалось проверить обновление: " + exception.Message; }
            finally { check.IsEnabled = true; }
        };
        install.Click += async (_, _) =>
        {
            if (available is null) return;
            // Both buttons stay disabled through download and launch, and they come back only if
            // installing fails while the window lifetime is still active.
            installInProgress = true;
            check.IsEnabled = false;
            install.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            try
            {
                using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(20) };
                status.Text = "Загрузка " + available.Version + "…";
                using var work = CancellationTokenSource.CreateLinkedTokenSource(_updateLifetime.Token);
                work.CancelAfter(TimeSpan.FromMinutes(15));
                var directory = Path.Combine(FmClientLicensing.StateDirectory, "updates", available.Version);
                var installer = await new FileTouchUpdater(http).DownloadVerifiedAsync(available,
                    new Progress<double>(value => progress.Value = value * 100), directory, work.Token);
                status.Text = "Установка обновления…";
                await StartUpdateLauncherAsync(installer, available, directory);
                TrustedUpdateShutdown = true;
                DispatcherQueue.TryEnqueue(() => { if (IsVisible) Close(); });
            }
            catch (Exception exception)
            {
                installInProgress = false;
                if (_updateLifetime.IsCancellationRequested) return;
                status.Text = "Не удалось установить обновление: " + exception.Message;
                install.IsEnabled = true;
                check.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// The grid and the list are alternative views of the same folder, and whichever one is visible
    /// is treated as active.
    /// </summary>
    private ListViewBase ActiveFileView => FileGrid.Visibility == Visibility.Visible ? (ListViewBase)FileGrid : FileList;

    /// <summary>
    /// Ties view-position saving to view-model events. In-place folder updates save and restore
    /// around the change, unless a full reload is running. Full reloads save the position of the
    /// view being left, keyed by tab, upper-cased path and filter settings, then restore it once
    /// the reload settles.
    /// </summary>
    private void InitializeViewPosition()
    {
        _vm.FolderUpdating += () => _folderViewPosition = _viewReloading ? null : CaptureViewPosition();
        _vm.FolderUpdated += () =>
        {
            if (_folderViewPosition is not null) RestoreViewPosition(_folderViewPosition);
            _folderViewPosition = null;
        };
        _vm.ReloadStarting += () =>
        {
            // When the new folder is the parent of the one shown before, the child folder's path
            // is kept so it can be selected. For example, going from C:\A\B up to C:\A selects B.
            // This does not happen while a tab is being restored.
            _returnFolderPath = _restoringTab || _displayedView.FolderPath is null
                || !string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_displayedView.FolderPath)),
                    Path.TrimEndingDirectorySeparator(_vm.CurrentPath), StringComparison.OrdinalIgnoreCase)
                ? null : _displayedView.FolderPath;
            if (!_viewReloading && _displayedView.FolderPath is not null)
                _viewPositions[_displayedView] = CaptureViewPosition();
            CancelInlineRename();
            _viewReloading = true;
            _revealedDuringReload = false;
            // Raising the generation turns every restore queued before this reload into a no-op.
            _positionGeneration++;
            // Upper-casing the path makes the key ignore case. The filter signature keeps
            // positions for different searches or large-file filters apart.
            _displayedView = (_activeTab >= 0 ? _tabs[_activeTab] : null, _vm.CurrentPath.ToUpperInvariant(),
                $"{_vm.SearchText}|{_vm.InspectionTool}|{_vm.LargeFilesOnly}|{_vm.LargeFileThresholdBytes}");
        };
        _vm.ReloadCompleted += () =>
        {
            if (_returnFolderPath is { } returned)
            {
                _returnFolderPath = null;
                _revealFilePath = returned;
                SelectRevealedFile(true);
            }
            var generation = _positionGeneration;
            // Runs at low priority so the reloaded items are laid out first. A saved position is
            // skipped if a file was already revealed during the reload, or if another reload has
            // started since.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (!_viewReloading || generation != _positionGeneration) return;
                _viewReloading = false;
                if (!_revealedDuringReload && _viewPositions.TryGetValue(_displayedView, out var position))
                    RestoreViewPosition(position);
            });
        };
    }

    /// <summary>
    /// Records the vertical offset, the selected paths, and the first item container that is at
    /// least partly visible, with its top relative to the view. A container whose bottom is at or
    /// above 0, or whose top is at or below the view height, is out of sight and skipped.
    /// </summary>
    private ViewPosition CaptureViewPosition()
    {
        var view = ActiveFileView;
        var scroller = FindDescendant<ScrollViewer>(view);
        string? anchor = null;
        var anchorTop = 0.0;
        foreach (var container in VisibleFileContainers(view))
        {
            if (view.ItemFromContainer(container) is not FileItemViewModel file) continue;
            var point = container.TransformToVisual(view).TransformPoint(default);
            if (point.Y + container.ActualHeight <= 0 || point.Y >= view.ActualHeight) continue;
            anchor = file.Entry.FullName;
            anchorTop = point.Y;
            break;
        }
        var selected = view.SelectedItems.OfType<FileItemViewModel>().Select(item => item.Entry.FullName).ToArray();
        return new ViewPosition(scroller?.VerticalOffset ?? 0, anchor, anchorTop, selected);
    }

    /// <summary>
    /// Queued at low priority and dropped if a reload has started since. It selects the saved paths
    /// again, ignoring case, and scrolls to the old offset capped at the new scrollable height. It
    /// then corrects by the anchor's drift: if the anchor was at 40 and now sits at 100, the view
    /// scrolls 60 further.
    /// </summary>
    private void RestoreViewPosition(ViewPosition position)
    {
        var generation = _positionGeneration;
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (generation != _positionGeneration || _viewReloading) return;
            var view = ActiveFileView;
            view.UpdateLayout();
            foreach (var item in view.Items.OfType<FileItemViewModel>())
                if (position.Selected.Contains(item.Entry.FullName, StringComparer.OrdinalIgnoreCase)
                    && !view.SelectedItems.Contains(item))
                    view.SelectedItems.Add(item);
            var scroller = FindDescendant<ScrollViewer>(view);
            if (scroller is null) return;
            scroller.ChangeView(null, Math.Min(position.Offset, scroller.ScrollableHeight), null, disableAnimation: true);
            view.UpdateLayout();
            var anchor = view.Items.OfType<FileItemViewModel>()
                .FirstOrDefault(item => string.Equals(item.Entry.FullName, position.Anchor, StringComparison.OrdinalIgnoreCase));
            if (anchor is not null && view.ContainerFromItem(anchor) is FrameworkElement container)
            {
                var top = container.TransformToVisual(view).TransformPoint(default).Y;
                scroller.ChangeView(null, Math.Clamp(scroller.VerticalOffset + top - position.AnchorTop, 0,
                    scroller.ScrollableHeight), null, disableAnimation: true);
            }
        });
    }

    /// <summary>
    /// A point counts as the work-directory drop area when it lies inside the sidebar and not above
    /// the top of the work locations heading, in root coordinates.
    /// </summary>
    private bool IsWorkDirectoryDropArea(Windows.Foundation.Point point)
    {
        return ShellBounds(SidebarList).Contains(point)
            && point.Y >= WorkLocationsHeading.TransformToVisual(Root).TransformPoint(default).Y;
    }
}
