/*
 * Handles the main window's drag visual, shell drops, clipboard paste and folder pickers. A drag
 * start replaces the drag image with a half-faded snapshot of the sender's first Image. A drop is
 * handed to the native shell target held in _shellDrop, after which folder sizes are invalidated
 * and the folder refreshed. Paste tries FileClipboard paths, then virtual files, then OS clipboard
 * storage items, copying or moving through TransferFilesAsync. The folder-color picker is a single
 * non-modal window tracked in _folderColorPickerWindow.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;
using DragEventArgs = Microsoft.UI.Xaml.DragEventArgs;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private async void OnShellDragVisualStarting(UIElement sender, DragStartingEventArgs e)
    {
        // The deferral holds the drag start while rendering is awaited; the finally block always
        // completes it, so a failed render still lets the drag proceed with the default visual.
        var deferral = e.GetDeferral();
        try
        {
            var image = FindDescendant<Image>(sender);
            if (image != null)
            {
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(image);
                var pixels = (await bitmap.GetPixelsAsync()).ToArray();
                // Pixels are premultiplied BGRA, so halving every byte, alpha included, keeps the
                // pixel valid at half opacity: (200,100,50,255) becomes (100,50,25,127), since the
                // cast truncates 127.5.
                for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(pixels[i] * 0.5);
                // The buffer from GetPixelsAsync is BGRA8 premultiplied at PixelWidth by
                // PixelHeight, so the bitmap is created with that same format and size for
                // CopyFromBuffer to fit.
                using var software = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bitmap.PixelWidth, bitmap.PixelHeight, BitmapAlphaMode.Premultiplied);
                software.CopyFromBuffer(pixels.AsBuffer());
                // The pointer sits 12 pixels right of and below the thumbnail's top-left corner.
                e.DragUI.SetContentFromSoftwareBitmap(software, new Point(12, 12));
                App.Log("shell-dnd visual: thumbnail only; alpha=0.50; no card background");
            }
        }
        catch (Exception exception)
        {
            App.Log("shell-dnd visual failed: " + exception.GetType().Name);
        }
        finally { deferral.Complete(); }
    }

    private async void OnShellDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var deferral = e.GetDeferral();
        try
        {
            // The drop is refused unless a shell target is prepared and its path matches the
            // target under the pointer, compared case-insensitively as Windows paths are.
            if (_shellDrop == null || !string.Equals(_shellDrop.TargetPath, ShellTargetAt(), StringComparison.OrdinalIgnoreCase))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }
            var proposed = ProposeShellDrop(e);
            // Zero from ProposeShellDrop means no effect is permitted, so the shell target is not
            // called.
            if (proposed == 0u)
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }

            // Hand the drop to the native Shell drop target with the allowed operations.
            _shellDropping = true;
            // DataPackageOperation values Copy, Move and Link equal the OLE DROPEFFECT bits, which
            // lets the allowed mask and the returned effect be cast across directly.
            var result = _shellDrop.Drop(ShellDropSession.CurrentOleKeyState(e.Modifiers), (uint)e.AllowedOperations);
            e.AcceptedOperation = (DataPackageOperation)result;

            App.Log($"shell-dnd drop: {_lastShellDiagnostic}; executed operation=delegated to Windows Shell IDropTarget.Drop; returned effect={(DataPackageOperation)result}; completion=Shell-owned (optimized Move may return None)");
        }
        catch (Exception exception)
        {
            e.AcceptedOperation = DataPackageOperation.None;
            App.Log($"shell-dnd drop failed: {exception}");
        }
        finally
        {
            // This also runs after the early returns and on failure, so the sizes of the sources
            // and the target are invalidated whenever a shell target exists.
            var targetPath = _shellDrop?.TargetPath;
            if (targetPath != null)
                MainViewModel.InvalidateFolderSizes([.. _shellDrop!.Paths, targetPath]);
            _shellDropping = false;
            EndDragTargets();
            deferral.Complete();
        }

        // Refresh the view after the Shell operation; the drag deferral is already completed.
        await _vm.RefreshFolderAsync();
    }

    /// <summary>Paste files from OS clipboard (named pipe or StorageItems fallback)</summary>
    private async Task PasteFilesAsync(string destination)
    {
        // The flags block a second paste while a transfer or clipboard read is running, and the
        // computer view is not a real destination.
        if (destination == "fm://computer" || _transferInProgress || _readingClipboard) return;
        _readingClipboard = true;
        try
        {
            // 1. Try local named pipe (cut/copy from ZenneDor itself or any app using the protocol)
            var (localPaths, cut) = await FileClipboard.ReadAsync(WindowNative.GetWindowHandle(this));
            if (localPaths.Length > 0)
            {
                // A path missing from disk while virtual files are offered means the entries are
                // not local files, so the virtual-file paste is used instead.
                if (FileClipboard.HasVirtualFiles &&
                    localPaths.Any(p => !File.Exists(p) && !Directory.Exists(p)))
                {
                    await PasteVirtualFilesAsync(destination);
                    return;
                }
                await TransferFilesAsync(localPaths, destination, move: cut);
                return;
            }

            // 2. Virtual files from another ZenneDor instance
            if (FileClipboard.HasVirtualFiles)
            {
                await PasteVirtualFilesAsync(destination);
                return;
            }

            // 3. Fall back to OS clipboard StorageItems
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                var items = await content.GetStorageItemsAsync();
                // A Move request from the source app turns the paste into a move.
                var isMoveCb = content.RequestedOperation == DataPackageOperation.Move;
                var moved = await TransferFilesAsync([.. items.Select(item => item.Path)], destination, isMoveCb);
                // Completion is reported only when TransferFilesAsync returns true.
                if (moved)
                    content.ReportOperationCompleted(isMoveCb ? DataPackageOperation.Move : DataPackageOperation.Copy);
            }
        }
        catch (Exception exception)
        {
            await ShowTransferErrorAsync(exception.Message);
        }
        finally
        {
            _readingClipboard = false;
        }
    }

    /// <summary>Open Windows folder picker and return selected path</summary>
    private async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker();
        // FolderPicker needs at least one filter entry before it can be shown.
        picker.FileTypeFilter.Add("*");
        // A desktop WinUI app must link the picker to its window handle before showing it.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // Null when the user cancels.
        return folder?.Path;
    }

    /// <summary>Opens the folder color picker window and applies the chosen color</summary>
    private async Task PickFolderColorAsync(string folderPath)
    {
        // Check if window already exists
        if (_folderColorPickerWindow != null)
        {
            // Only one picker window exists; a repeat call brings it to the front.
            _folderColorPickerWindow.Activate();
            return;
        }

        var currentTag = _services.ColorTags.Get(folderPath);
        // Folders with no tag start from this default color.
        var currentColor = XamlHelper.ColorFromHex(currentTag?.Color ?? "#8A6EAF");

        _folderColorPickerWindow = new FolderColorPickerWindow(this, currentColor);
        var window = _folderColorPickerWindow;
        // If the main window closes while the picker is open, the handler clears the field.
        Closed += OnClosed;

        void OnClosed(object sender, WindowEventArgs args)
        {
            Closed -= OnClosed;
            _folderColorPickerWindow = null;
        }

        try
        {
            // Show the window (non-modal) and wait for result
            window.Activate();
            var result = await window.Result;
            if (result != null)
            {
                // Alpha is dropped and each channel becomes two uppercase hex digits: R=255, G=0,
                // B=16 gives #FF0010.
                var hex = $"#{result.Value.R:X2}{result.Value.G:X2}{result.Value.B:X2}";
                ApplyFolderColor(folderPath, hex);
            }
        }
        finally
        {
            // Unsubscribing and clearing the field once the result arrives lets the next call open
            // a new picker.
            Closed -= OnClosed;
            _folderColorPickerWindow = null;
        }
    }
}
