/*
 * Runs the first-start licence dialog, plus two small dialogs for failed transfers and for
 * favourite or recent folders. The startup dialog is built in code. Its three buttons share one
 * guard that blocks repeat clicks and shows errors inline. Every successful path ends by hiding
 * the dialog and writing a settings flag. That flag both skips the dialog on later starts and is
 * what the Closing handler checks before it allows the dialog to close.
 */
using Microsoft.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using ZenneDor.Core.Licensing;
using ZenneDor.Core.Updates;
using ZenneDor.Index;
using ZenneDor.Metadata;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without showing anything when the completed flag is already "1". The dialog only
    /// finishes when the key import, trial start or free choice calls CloseStartup.
    /// </summary>
    private async Task ShowStartupLicensingAsync(FmLicenseSession session)
    {
        if (_services.Settings.Get("licensing.fm-staging-20261014.schema3.startup.completed") == "1") return;
        // When no trial can be started, startup is marked completed and the dialog is never shown.
        if (!session.CanStartTrial) { _services.Settings.Set("licensing.fm-staging-20261014.schema3.startup.completed", "1"); return; }
        var title = SettingsText("Начать работу с FileTouch", false); title.FontSize = 20; title.Foreground = (Brush)Application.Current.Resources["ZennedorTextBrush"];
        var license = new PasswordBox { PlaceholderText = "Лицензионный ключ" }; AutomationProperties.SetName(license, "Лицензионный ключ");
        var imported = new Button { Content = "Продолжить", VerticalAlignment = VerticalAlignment.Stretch };
        var free = new Button { Content = "Пока Free", HorizontalAlignment = HorizontalAlignment.Stretch };
        var trial = new Button { Content = "Начать 30-дневный Pro Trial", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Wraps the three buttons in groups so one loop gives them all the primary button style.
        var controlGroups = new[] { new[] { imported, free, trial } };
        foreach (var group in controlGroups)
            foreach (var button in group)
                button.Style = (Style)Application.Current.Resources["ZennedorPrimaryButton"];
        // The key box takes the stretching first column and the continue button sits in an
        // auto-sized second column.
        var licenseRow = new Grid { ColumnSpacing = 10 }; licenseRow.ColumnDefinitions.Add(new ColumnDefinition()); licenseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); licenseRow.Children.Add(license); Grid.SetColumn(imported, 1); licenseRow.Children.Add(imported);
        // Two equal star columns split the free and trial buttons evenly.
        var actions = new Grid { ColumnSpacing = 10 }; actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.Children.Add(free); Grid.SetColumn(trial, 1); actions.Children.Add(trial);
        var error = SettingsText("", true); error.Visibility = Visibility.Collapsed;
        var footer = new StackPanel { Spacing = 4, Margin = new Microsoft.UI.Xaml.Thickness(0, PreviewRailWidth, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(new Image { Source = new SvgImageSource(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "FileTouch.svg"))), Width = 210, Height = 40, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform });
        var brand = SettingsText("powered by TalsaZa", true); brand.FontSize = 12; brand.HorizontalAlignment = HorizontalAlignment.Right; footer.Children.Add(brand);
        var dialogBody = new StackPanel { Spacing = 16 };
        dialogBody.Children.Add(title);
        dialogBody.Children.Add(SettingsText("Введите лицензионный ключ или начните 30-дневный Pro Trial.", true));
        // Adds one more notice line only when the startup state flag is set.
        if (FileTouchStartupState.IsReview) dialogBody.Children.Add(SettingsText("Локальный просмотр: запросы лицензирования и обновления отключены. Настоящий Trial не оформляется.", true));
        dialogBody.Children.Add(licenseRow); dialogBody.Children.Add(actions); dialogBody.Children.Add(error); dialogBody.Children.Add(footer);
        var body = new CursorGrid { Width = 530, Background = (Brush)Application.Current.Resources["ZennedorBgBrush"] };
        body.Children.Add(dialogBody);
        var dialog = new ContentDialog { Content = body, XamlRoot = Root.XamlRoot };
        dialog.Resources["ContentDialogMaxWidth"] = 610d;
        // Shared by every Guarded call so a second click is ignored while an operation runs.
        var busy = false;
        imported.Click += async (_, _) => await Guarded(async () =>
        {
            if (string.IsNullOrWhiteSpace(license.Password)) throw new InvalidOperationException("Введите лицензионный ключ.");
            // The key is activated through the licence session, which validates and stores the
            // token. A refusal is kept in LastError, not thrown: it fails the step, so CloseStartup
            // is skipped and Guarded shows the error.
            await session.ActivateAsync(license.Password.Trim(), App.DisplayVersion);
            if (session.LastError is { } failed) throw new InvalidOperationException(failed);
            CloseStartup();
        });
        // The free choice writes nothing to the database and bypasses Guarded, so it does not
        // check busy.
        free.Click += (_, _) => CloseStartup();
        trial.Click += async (_, _) => await Guarded(async () =>
        {
            await session.TrialAsync(App.DisplayVersion);
            if (session.LastError is { } failed) throw new InvalidOperationException(failed);
            CloseStartup();
        });
        // Disables all buttons and hides the old error before running the action. On success they
        // stay disabled, so nothing can start again during close. On failure, an
        // InvalidOperationException shows its own message, such as "Введите лицензионный ключ."
        // for a blank key. Any other exception shows a generic retry text. Then the buttons are
        // re-enabled and busy is cleared.
        async Task Guarded(Func<Task> action)
        {
            if (busy) return;
            busy = true; imported.IsEnabled = free.IsEnabled = trial.IsEnabled = false; error.Visibility = Visibility.Collapsed;
            try { await action(); }
            catch (Exception exception) { error.Text = exception is InvalidOperationException ? exception.Message : "Операция не завершена. Повторите позже или проверьте сетевое соединение."; error.Visibility = Visibility.Visible; imported.IsEnabled = free.IsEnabled = trial.IsEnabled = true; busy = false; }
        }
        void CloseStartup() { dialog.Hide(); _services.Settings.Set("licensing.fm-staging-20261014.schema3.startup.completed", "1"); }
        // Cancels every close attempt while the completed flag is not "1". The comparison is
        // ordinal against a "" default.
        dialog.Closing += (_, e) => { if (!_services.Settings.Get("licensing.fm-staging-20261014.schema3.startup.completed", "") .Equals("1", StringComparison.Ordinal)) e.Cancel = true; };
        await dialog.ShowAsync();
    }
    /// <summary>
    /// Shows the given message in a styled dialog with only a close button.
    /// </summary>
    private async Task ShowTransferErrorAsync(string message)
    {
        var dialog = new ContentDialog { Title = "Операция не завершена", Content = message, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot };
        StyleFmDialog(dialog);
        await dialog.ShowAsync();
    }

    private async void ShowVirtualList(string what)
    {
        // "favorites" lists all favourites. Any other value lists the folders of the top 10 recent
        // projects.
        var items = what == "favorites" ? _services.Favorites.GetAll() : _services.RecentProjects.GetTop(10).Select(p => p.Folder).ToList();
        var dialog = new ContentDialog { Title = what == "favorites" ? "Избранное" : "Последние проекты", Content = new ListView { ItemsSource = items.ToList(), IsItemClickEnabled = true }, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot };
        StyleFmDialog(dialog);
        // A clicked entry opens as a project only if it is a string naming a folder that still
        // exists and is readable. Otherwise an unavailable message is shown.
        if (dialog.Content is ListView l) l.ItemClick += async (_, e) => { dialog.Hide(); if (e.ClickedItem is string f && IsExistingReadableFolder(f)) _vm.NavigateTo(f); else await ShowAlertAsync("Недоступно", "Папка больше недоступна."); };
        await dialog.ShowAsync();
    }
    /// <summary>
    /// A folder counts only if it exists and its entries can be listed.
    /// </summary>
    private static bool IsExistingReadableFolder(string path)
    {
        if (!Directory.Exists(path)) return false;
        try { using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator(); entries.MoveNext(); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
