/*
 * Builds two modal dialogs on the main window: one renames a multi-item selection and the other
 * lays out help content. The rename dialog shows a text box of proposed names for each item. Every
 * edit or option change bumps a shared revision counter and restarts a short one-shot timer. Each
 * tick builds a rename plan in the background and keeps it only if no newer edit arrived
 * meanwhile. Applying moves the items one at a time off the UI thread, updates the dialog's
 * entries as each one succeeds, stops at the first error, and then records undo history and
 * reloads the views.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ZenneDor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Does nothing unless at least two visible items are selected. All dialog state lives in
    /// locals captured by the nested functions and handlers below, so only plan building and the
    /// file moves leave the UI thread.
    /// </summary>
    async void RenameMany()
    {
        var entries = (FileGrid.Visibility == Visibility.Visible ? (ListViewBase)FileGrid : FileList).SelectedItems.OfType<FileItemViewModel>().Select(i => i.Entry).ToArray();
        if (entries.Length < 2) return;
        var panel = new StackPanel { Spacing = 12 };
        var optionsPanel = new StackPanel { Spacing = 10 };
        var common = new CheckBox { Content = "Общее название для всех", IsEnabled = false };
        var commonName = new TextBox { PlaceholderText = "Например, альбом 1", IsEnabled = false };
        var digits = new ComboBox { Width = 72, IsEnabled = false };
        for (var digit = 1; digit <= 8; digit++) digits.Items.Add(digit);
        digits.SelectedItem = 3;
        var first = new NumberBox { Width = 96, Value = 1, Minimum = 0, Maximum = 100_000_000, IsEnabled = false };
        var shorten = new CheckBox { Content = "Укоротить название", IsChecked = false };
        var limit = new NumberBox { Header = "Максимальная длина", Value = 120, Minimum = 40, Maximum = 240, Width = 136 };
        var latin = new CheckBox { Content = "Заменять русские буквы на латинские" };
        // If reading the setting fails, the Latin and length options are disabled, and the error
        // appears in the checkbox label.
        try { latin.IsChecked = await Task.Run(() => _services.Settings.Get("rename.latin")) == "1"; }
        catch (Exception exception) { latin.IsEnabled = limit.IsEnabled = false; latin.Content = "Настройки вариантов недоступны: " + exception.Message; }
        // The length box follows the shorten checkbox, and the common name, digit count and start
        // number follow the common checkbox.
        shorten.Checked += (_, _) => limit.IsEnabled = true;
        shorten.Unchecked += (_, _) => limit.IsEnabled = false;
        common.Checked += (_, _) => first.IsEnabled = digits.IsEnabled = commonName.IsEnabled = true;
        common.Unchecked += (_, _) => first.IsEnabled = digits.IsEnabled = commonName.IsEnabled = false;
        foreach (var option in new UIElement[] { common, commonName, digits, first, shorten, limit, latin }) optionsPanel.Children.Add(option);
        var apply = new Button { Content = "Переименовать", Style = (Style)Application.Current.Resources["AccentButtonStyle"], IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right };
        var close = new Button { Content = "Закрыть" };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var names = new List<TextBox>();
        var oldNames = new List<TextBlock>();
        // Holds each item's editable stem: the full name for folders and the name without
        // extension for files.
        var manual = entries.Select(item => item.IsFolder ? item.Name : Path.GetFileNameWithoutExtension(item.Name)).ToArray();
        // This is the same array as entries, so replacing elements after a rename changes entries
        // too.
        var current = entries;
        var plan = new List<RenameItem>();
        // A check compares this counter before and after its background work to tell whether its
        // result is stale.
        var revision = 0;
        var updating = false;
        var optionsValid = true;
        var closed = false;
        var applying = false;
        var validating = false;
        // Checks are debounced because each Schedule restarts this 250 ms one-shot timer: edits at
        // 0, 100 and 200 ms lead to a single tick at about 450 ms.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.IsRepeating = false;

        // Only one check runs at a time. A tick that arrives during a check returns at once, and
        // the running loop picks up the newer revision instead.
        async Task RefreshAsync()
        {
            if (validating || applying || closed) return;
            validating = true;
            try
            {
                while (!closed && !applying && optionsValid)
                {
                    // The revision, texts and entries are captured on the UI thread before the
                    // await, so the background plan sees one consistent state.
                    var version = revision;
                    var stems = names.Select(name => name.Text).ToArray();
                    var snapshot = current.ToArray();
                    // The options are read here too: a checked common name replaces every stem with
                    // the numbered one, and Latin replacement and the length limit apply to each.
                    var commonStem = common.IsChecked == true ? commonName.Text : null;
                    var digitCount = (int)digits.SelectedItem; var start = (int)first.Value; var toLatin = latin.IsChecked == true;
                    int? cap = shorten.IsChecked == true ? (int)limit.Value : null;
                    List<RenameItem>? prepared = null;
                    var error = "";
                    // An exception becomes the status text and leaves prepared null.
                    try { prepared = await Task.Run(() => RenamePlan.CreateEdited(snapshot, stems.Select((stem, index) => commonStem is null ? RenamePlan.SuggestStem(stem, toLatin, cap) : RenamePlan.NumberedStem(commonStem, digitCount, start, index, toLatin, cap)).ToArray())); }
                    catch (Exception exception) { error = exception.Message; }
                    if (closed) break;
                    // An edit arrived during the await, so the result is dropped and the check
                    // repeats with the current texts. If applying started meanwhile, the loop
                    // condition ends the check without touching plan.
                    if (version != revision) continue;
                    plan = prepared!;
                    ShowStatus(error);
                    // Apply is enabled only when some target differs from its source ignoring
                    // case, so a change of letter case alone cannot be applied. A failed plan is
                    // null and leaves apply disabled.
                    apply.IsEnabled = plan?.Any(item => !item.Source.Equals(item.Target, StringComparison.OrdinalIgnoreCase)) == true;
                    break;
                }
            }
            finally { validating = false; }
        }

        // Bumping revision also marks any check that is still in flight as stale.
        void Schedule() { revision++; timer.Stop(); timer.Start(); }
        void Refresh() => Schedule();
        // An empty message shows the standing hint instead of a blank status.
        void ShowStatus(string message) => status.Text = message.Length == 0 ? "Проверьте новые названия: сначала указывается имя, затем расширение." : message;

        for (var index = 0; index < entries.Length; index++)
        {
            // Headers are numbered only for nine items or fewer, for example "3 · photo.jpg".
            var header = entries.Length <= 9 ? $"{index + 1} · {entries[index].Name}" : entries[index].Name;
            var old = new TextBlock { Text = entries[index].Name, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = ThemeBrush("ZennedorMuted") };
            var name = new TextBox { Header = header, Text = entries[index].IsFolder ? entries[index].Name : Path.GetFileNameWithoutExtension(entries[index].Name) };
            var extension = new TextBlock { Text = entries[index].IsFolder ? "" : entries[index].Extension, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8), Foreground = ThemeBrush("ZennedorMuted") };
            // Every iteration's closure shares the loop variable, so each row captures its own
            // copy of the index.
            var index2 = index;
            name.TextChanged += (_, __) => { if (!updating) { manual[index2] = name.Text; Schedule(); } };
            names.Add(name);
            oldNames.Add(old);
            panel.Children.Add(new StackPanel { Spacing = 4, Children = { old, new Grid { ColumnSpacing = 8, Children = { name, Col(extension, 1) } } } });
        }
        shorten.Checked += (_, _) => Refresh();
        shorten.Unchecked += (_, _) => Refresh();
        latin.Checked += (_, _) => Refresh();
        latin.Unchecked += (_, _) => Refresh();
        limit.ValueChanged += (_, _) => Refresh();
        common.Checked += (_, _) => Refresh();
        common.Unchecked += (_, _) => Refresh();
        commonName.TextChanged += (_, _) => Refresh();
        digits.SelectionChanged += (_, _) => Refresh();
        first.ValueChanged += (_, _) => Refresh();
        var page = new Grid { MinWidth = 620 };
        page.ColumnDefinitions.Add(new ColumnDefinition());
        page.Children.Add(new StackPanel { Spacing = 16, Children = { new TextBlock { Text = "Детальные параметры применяются к каждому новому названию." }, optionsPanel, panel, status } });
        var scroll = new ScrollViewer { Content = page, MaxHeight = 620 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { apply, close } };
        var dialog = CreateDialog("Переименование файлов и папок", scroll, buttons);
        _renamePanelScroll = scroll;
        close.Click += (_, __) => dialog.Hide();
        // The dialog cannot close while a rename runs, so the loop and its finally block always
        // finish with the dialog open.
        dialog.Closing += (_, e) => { if (applying) e.Cancel = true; };
        dialog.Opened += (_, _) => { _renamePanelScroll = scroll; Schedule(); };
        apply.Click += async (_, _) =>
        {
            // The window-wide _transferInProgress flag is checked and then held until the finally
            // block, so this rename will not start while that flag is set.
            if (plan == null || applying || _transferInProgress) return;
            // Clearing plan, stopping the timer and bumping revision make any pending check drop
            // its result, so the same plan cannot be applied twice. Apply stays disabled until a
            // later edit or option change schedules a fresh check.
            var work = plan!; plan = null; applying = _transferInProgress = true; timer.Stop();
            revision++; ShowStatus("Переименование…");
            apply.IsEnabled = close.IsEnabled = shorten.IsEnabled = latin.IsEnabled = limit.IsEnabled = false;
            common.IsEnabled = first.IsEnabled = digits.IsEnabled = commonName.IsEnabled = false;
            foreach (var box in names) box.IsReadOnly = true;
            var undo = new List<FileUndoItem>();
            var stopped = false;
            try
            {
                // work[index] is treated as describing current[index], so the plan must list items
                // in selection order.
                for (var index = 0; index < work.Count; index++)
                {
                    var item = work[index];
                    if (item.Source.Equals(item.Target, StringComparison.OrdinalIgnoreCase)) continue;
                    // The first failure stops the loop, and the status reports how many items were
                    // renamed before it.
                    try
                    {
                        await Task.Run(() =>
                        {
                            // A source that has become hidden throws and stops the batch like a
                            // failed move. With overwrite set to false, File.Move throws if the
                            // target already exists.
                            if (FileVisibility.ShouldHide(new FileInfo(item.Source))) throw new IOException("Объект стал служебным или недоступен: " + item.Source);
                            if (item.IsFolder) Directory.Move(item.Source, item.Target); else File.Move(item.Source, item.Target, false);
                        });
                        undo.Add(new FileUndoItem(item.Source, item.Target, item.IsFolder, FileUndoKind.Move));
                        // The entry is rebuilt at the new path with its old extension, size and
                        // times, so a check after a stop starts from the names now on disk.
                        current[index] = new FileEntry { FullName = item.Target, Name = Path.GetFileName(item.Target), IsFolder = item.IsFolder, Extension = current[index].Extension, SizeBytes = current[index].SizeBytes, ModifiedUtc = current[index].ModifiedUtc, CreatedUtc = current[index].CreatedUtc };
                        oldNames[index].Text = current[index].Name;
                        manual[index] = current[index].IsFolder ? current[index].Name : Path.GetFileNameWithoutExtension(current[index].Name);
                        RemapRenamedPath(item.Source, item.Target);
                    }
                    catch (Exception exception) { stopped = true; ShowStatus($"Переименовано: {undo.Count}. Остановлено: {exception.Message}"); break; }
                }
            }
            finally
            {
                // History is recorded in finally, so a batch that stops partway still records the
                // moves that succeeded.
                _services.FileHistory.Record("переименование", undo);
                _vm.RefreshSidebar(); RebuildWorkLocations(); _vm.Reload();
                applying = _transferInProgress = false;
                // Each control is re-enabled to match its checkbox: the length box only if shorten
                // is checked, and the common-name controls only if common is checked.
                close.IsEnabled = shorten.IsEnabled = true; latin.IsEnabled = true; limit.IsEnabled = shorten.IsChecked == true;
                common.IsEnabled = true;
                first.IsEnabled = digits.IsEnabled = commonName.IsEnabled = entries.Length > 1 && common.IsChecked == true;
                foreach (var box in names) box.IsReadOnly = false;
            }
            // After a failure the dialog stays open, showing the error and the updated old names.
            if (!stopped) dialog.Hide();
        };
        timer.Tick += async (_, _) => await RefreshAsync();
        await dialog.ShowAsync();
        // Setting closed ends any running check loop after its await and makes later ticks return
        // at once.
        closed = true; timer.Stop(); apply.IsEnabled = false;
    }

    /// <summary>
    /// Lays out a navigation list beside a scrolling body. The local helpers append to that body in
    /// call order, and the method returns when the dialog closes.
    /// </summary>
    async void ShowHelp()
    {
        var navigation = new ListView { Width = 180 };
        var body = new StackPanel { Spacing = 6 };
        var scroll = new ScrollViewer { Content = body, MaxHeight = 620 };
        var close = new Button { Content = "Закрыть" };
        var page = new Grid { ColumnSpacing = 16, MinWidth = 620 };
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        page.ColumnDefinitions.Add(new ColumnDefinition());
        page.Children.Add(navigation);
        Grid.SetColumn(scroll, 1);
        page.Children.Add(scroll);
        var dialog = CreateDialog("Справка", page, close);
        close.Click += (_, _) => dialog.Hide();

        // The brush is ZennedorAccentBrush when dim is set or the third navigation entry is
        // selected, read at the moment the text is added.
        void Info(string value, bool dim = false) => body.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = ThemeBrush(dim || navigation.SelectedIndex == 2 ? "ZennedorAccentBrush" : "ZennedorAccentLightBrush") });

        // Headers are upper-cased and get a 12-pixel top gap unless they are the body's first
        // element.
        void Header(string value) => body.Children.Add(new TextBlock { Text = value.ToUpperInvariant(), TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = ThemeBrush("ZennedorTextBrush"), Margin = new Thickness(0, body.Children.Count == 0 ? 0 : 12, 0, 0) });

        // Puts the input in a fixed 130-wide column and the description in the rest of the row.
        void Row(string input, string description)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = input, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = ThemeBrush("ZennedorAccentLightBrush") });
            var text = new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = ThemeBrush("ZennedorAccentBrush") };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            body.Children.Add(row);
        }

        // The action runs on Click, which fires for user clicks but not when IsChecked is set in
        // code.
        void Option(string label, bool value, Action action)
        {
            var option = new CheckBox { Content = label, IsChecked = value };
            option.Click += (_, _) => action();
            body.Children.Add(option);
        }

        // A click runs the action and shows either the success text or the exception message in
        // the line below, so exceptions never leave the handler.
        void Command(string label, Action action, string success)
        {
            var link = new HyperlinkButton { Content = label, Padding = new Thickness(0), Foreground = ThemeBrush("ZennedorAccentLightBrush"), HorizontalAlignment = HorizontalAlignment.Left };
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = ThemeBrush("ZennedorAccentBrush") };
            link.Click += (_, _) =>
            {
                try
                {
                    action();
                    result.Text = success;
                }
                catch (Exception exception) { result.Text = "Не удалось выполнить действие: " + exception.Message; }
            };
            body.Children.Add(link);
            body.Children.Add(result);
        }

        await dialog.ShowAsync();
    }
}
