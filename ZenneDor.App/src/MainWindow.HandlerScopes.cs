/*
 * Holds the state that the main window's event handlers capture, with each scope class keeping
 * references to controls or the owner window and exposing a handler method. Page navigation
 * renders one PDF page or presentation slide at a time and uses a request counter to drop results
 * from clicks that a later click has overtaken. Conversion, update installation and open-with
 * handlers are async void, so each one catches its own failures or restores the buttons in a
 * finally block. Failures are shown in a ContentDialog rooted in the owner's XamlRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;
using WinRT.Interop;

namespace ZenneDor.App;

/// <summary>
/// Главное окно O'Lissa.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Установка найденного обновления: на время установки кнопки проверки и установки недоступны.</summary>
    private sealed partial class InstallUpdateScope
    {
        public MainWindow owner;
        public ZenneDor.Core.Updates.BetaUpdateManifest? available;
        public Button check, install;
        public TextBlock status;
        public ProgressBar progress;
        internal async void OnInstallClick(object _, RoutedEventArgs e)
        {
            // With nothing in available the handler returns at once and leaves both buttons as
            // they were.
            if (available is null) return;
            // Both buttons stay disabled for the whole awaited install, so a second click cannot
            // start a parallel install.
            check.IsEnabled = install.IsEnabled = false;
            try
            {
                await owner.InstallFileTouchUpdateAsync(available, status, progress);
            }
            finally
            {
                // Running in finally brings both buttons back even when the install throws,
                // although the exception itself still escapes the async void handler.
                check.IsEnabled = install.IsEnabled = true;
            }
        }
    }

    /// <summary>Окно редактора убирается из списка открытых, когда его закрывают.</summary>
    private sealed class EditorScope
    {
        public ImageEditorWindow editor;
        public MainWindow owner;

        /// <summary>
        /// Removing the closed editor keeps the owner's list limited to editors that are still
        /// open.
        /// </summary>
        internal void OnEditorClosed(object sender, WindowEventArgs args) => owner._editors.Remove(editor);
    }

    private sealed class ColorPickerScope
    {
        public FolderColorPickerWindow window;

        /// <summary>
        /// Closes the held picker window whenever this handler runs.
        /// </summary>
        internal void OnOwnerClosed(object sender, WindowEventArgs args) => window.Close();
    }

    private sealed class FolderListScope
    {
        public ContentDialog dialog;
        public MainWindow owner;

        internal void OnFolderClick(object sender, ItemClickEventArgs args)
        {
            // Clicks on items that are not strings are ignored, and the dialog is hidden before
            // navigation starts.
            if (args.ClickedItem is string folder)
            {
                dialog.Hide();
                owner._vm.NavigateTo(folder, false, false);
            }
        }
    }

    private sealed class FolderPathScope
    {
        public TextBox box;
        public TextBlock error;

        internal void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            string folder = MainWindow.CleanPath(box.Text);
            // A path that is empty after cleaning, or that names no existing folder, sets Cancel
            // so the dialog stays open and shows the error text.
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                args.Cancel = true;
                error.Text = "Папка не найдена: «" + folder + "». Введите путь или нажмите «Обзор…».";
                error.Visibility = Visibility.Visible;
            }
        }
    }

    private sealed class ItemOutlineScope
    {
        public Border outline;
        public ListViewItem item;

        /// <summary>
        /// A selected item gets the text brush as its outline. Otherwise the outline takes the
        /// item's own background and so cannot be seen.
        /// </summary>
        internal void OnSelectionChanged(DependencyObject sender, DependencyProperty property) =>
            outline.BorderBrush = item.IsSelected
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ZennedorTextBrush"]
                : item.Background;
    }

    /// <summary>Листание страниц PDF и слайдов презентации в области просмотра.</summary>
    private sealed class PageNavigator
    {
        public TextBlock label;
        /// <summary>
        /// The page number is 1-based and shown as is. It is clamped to the range 1..pageCount.
        /// </summary>
        public int page;
        public int pageCount;
        public Button previous;
        public Button next;
        /// <summary>
        /// This counter grows with every render that starts, and only the newest render may change
        /// the preview.
        /// </summary>
        public int request;
        public FileKind kind;
        public MainWindow owner;
        public string path;
        public CancellationToken ct;

        internal void UpdatePager()
        {
            // For example, on page 1 of 3 Previous is disabled and Next is enabled, and with a
            // single page both are disabled.
            label.Text = $"{page} / {pageCount}";
            previous.IsEnabled = page > 1;
            next.IsEnabled = page < pageCount;
        }

        internal async void OnPreviousClick(object _, RoutedEventArgs e) => await ShowPageAsync(-1);

        internal async void OnNextClick(object _, RoutedEventArgs e) => await ShowPageAsync(1);

        internal async Task ShowPageAsync(int delta)
        {
            // Clamping keeps the edge pages in place: Next on page 3 of 3 stays on 3 and renders
            // it again.
            page = Math.Clamp(page + delta, 1, pageCount);
            // If two quick clicks take numbers 5 and 6 and render 5 finishes last, the
            // stale-result check makes it return without touching the preview.
            int myRequest = ++request;
            UpdatePager();
            try
            {
                DecodeResult? result;
                if (kind == FileKind.Pptx)
                {
                    FileEntry? entry = owner._selected?.Entry;
                    // A slide is only rendered while the selected entry is still this file,
                    // compared without regard to case, because the thumbnail service works from
                    // the entry and not from the path.
                    if (entry is null || !string.Equals(entry.FullName, path, StringComparison.OrdinalIgnoreCase)) return;
                    // Slides are asked for by their 1-based page number, while the PDF decoder
                    // below takes a 0-based index, hence page - 1.
                    ThumbnailResult thumb = await owner._services.Thumbnails.GetThumbnailAsync(entry, 1200, PptxThumbMode.Custom, page, ct);
                    result = new DecodeResult(thumb.PngBytes, thumb.Width, thumb.Height, thumb.PageCount);
                }
                else
                {
                    result = await PdfDecoder.RenderPageAsync(path, page - 1, 1200, ct);
                }

                if (result is null || ct.IsCancellationRequested || myRequest != request) return;
                BitmapImage image = await ImageHelpers.FromPngAsync(result.PngBytes);
                // The check runs again because decoding the PNG is a second await, during which a
                // newer request or a cancellation can arrive.
                if (ct.IsCancellationRequested || myRequest != request) return;
                owner.PreviewImage.Source = image;
                // Remembering the shown slide lets a later conversion know which slide to copy.
                owner._previewSlideNumber = page;
                owner.ApplyFit();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                App.Log("preview page: " + ex);
            }
        }
    }

    private sealed class ConvertScope
    {
        public MainWindow owner;
        public FileEntry entry;
        public int slideNumber;
    }

    /// <summary>Создание копии файла в выбранном формате.</summary>
    private sealed class ConvertTarget
    {
        public string extension;
        public ConvertScope scope;

        internal async void OnConvertClick(object _, RoutedEventArgs e)
        {
            MainWindow owner = scope.owner;
            try
            {
                try
                {
                    owner.ConvertButton.IsEnabled = false;
                    // The default token means the conversion cannot be cancelled. The slide number
                    // chooses which slide of a presentation is converted.
                    string copy = await ZenneDor.Preview.ImageConverter.ConvertCopyAsync(scope.entry.FullName, extension,
                        default, scope.slideNumber, owner._services.PptxRenderer);
                    // The listing is reloaded so that the new copy shows up beside the source
                    // file.
                    owner._vm.Reload();
                    owner.StatusText.Text = "Создана копия: " + Path.GetFileName(copy);
                }
                catch (Exception ex)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Не удалось конвертировать",
                        Content = ex.Message,
                        CloseButtonText = "Закрыть",
                        XamlRoot = owner.Root.XamlRoot,
                    };
                    await dialog.ShowAsync();
                }
            }
            finally
            {
                // The button is judged by the selection as it stands now, which may differ from
                // the converted entry if the user moved on meanwhile.
                owner.ConvertButton.IsEnabled = owner._selected != null
                    && ZenneDor.Preview.ImageConverter.CanConvert(owner._selected.Entry.Kind);
            }
        }
    }

    /// <summary>Меню «Открыть с помощью» для файла.</summary>
    private sealed class OpenWithScope
    {
        public string path;
        public MainWindow owner;

        internal List<OpenWithApps.AppChoice> FindApps() => OpenWithApps.Find(Path.GetExtension(path));

        internal async void OnChooseOtherClick(object _, RoutedEventArgs e)
        {
            try
            {
                // The system picker gets this window's native handle as its owner.
                OpenWithApps.ShowPicker(WindowNative.GetWindowHandle(owner), path);
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Выбор программы",
                    Content = ex.Message,
                    CloseButtonText = "Закрыть",
                    XamlRoot = owner.Root.XamlRoot,
                };
                await dialog.ShowAsync();
            }
        }
    }

    private sealed class OpenWithAppChoice
    {
        public OpenWithApps.AppChoice app;
        public OpenWithScope scope;

        internal async void OnOpenClick(object _, RoutedEventArgs e)
        {
            try
            {
                app.Open(scope.path);
                // The file is only logged as opened after Open returns without throwing.
                scope.owner._vm.LogOpened(scope.path);
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Не удалось открыть файл",
                    Content = ex.Message,
                    CloseButtonText = "Закрыть",
                    XamlRoot = scope.owner.Root.XamlRoot,
                };
                await dialog.ShowAsync();
            }
        }
    }

    private sealed partial class cv
    {
        public MainWindow ael;
        public FileEntry[] entries;
    }
}
