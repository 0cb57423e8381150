/*
 * Builds and runs a modal "find similar images" dialog for a sample file, and wires small click
 * handlers for cutting and pasting files. SimilarDialogState holds the dialog's controls and
 * reacts to their events. Its primary-button handler resolves and checks the search roots, and
 * keeps the dialog open if they are unusable. Only after a confirmed close does FindSimilarCommand cancel any
 * running similarity job and store a new SimilarityRequest. It then resets the text and size
 * filters and selects the similarity inspection item, and finally saves, rebuilds and reloads. CutCommand
 * and PasteCommand capture their entries or destination and forward a click to CutFilesAsync or
 * PasteFilesAsync.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using ZenneDor.Preview;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class FindSimilarCommand
    {
        public MainWindow window;
        public FileEntry entry;
        /// <summary>
        /// Puts every control on a SimilarDialogState. Setting owner lets the handlers reach the window's
        /// view model and folder picker after this method returns.
        /// </summary>
        internal async void OnClick(object _, RoutedEventArgs c) {
            var dialogState = new SimilarDialogState();
            dialogState.owner = this;
            dialogState.scope = new ComboBox{ Header = "Искать в", HorizontalAlignment = HorizontalAlignment.Stretch };
            dialogState.scope.Items.Add("Текущая папка и подпапки");
            dialogState.scope.Items.Add("Указать папку…");
            dialogState.scope.Items.Add("Все локальные диски");
            dialogState.scope.SelectedIndex = 0;
            dialogState.folder = new TextBox{ Text = window._vm.CurrentPath, PlaceholderText = "Путь к папке", MinWidth = 0.0 };
            var pickButton = new Button();
            pickButton.Content = "Выбрать…";
            // Starts collapsed because the scope defaults to index 0. OnScopeChanged shows it only
            // for index 1, the typed or picked folder.
            dialogState.folderRow = new Grid{ ColumnSpacing = 8.0, Visibility = Visibility.Collapsed };
            dialogState.folderRow.ColumnDefinitions.Add(new ColumnDefinition{ Width = new GridLength(1.0, GridUnitType.Star) });
            dialogState.folderRow.ColumnDefinitions.Add(new ColumnDefinition{ Width = GridLength.Auto });
            dialogState.folderRow.Children.Add(dialogState.folder);
            Grid.SetColumn(pickButton, 1);
            dialogState.folderRow.Children.Add(pickButton);
            dialogState.scopeNote = new TextBlock{ Text = window._vm.CurrentPath, TextWrapping = TextWrapping.Wrap, FontSize = 12.0 };
            dialogState.scope.SelectionChanged += dialogState.OnScopeChanged;
            pickButton.Click += dialogState.OnPickFolder;
            dialogState.mode = new ComboBox{ Header = "Сравнивать", HorizontalAlignment = HorizontalAlignment.Stretch };
            dialogState.mode.Items.Add("По цветовой палитре");
            dialogState.mode.Items.Add("Варианты картинки");
            dialogState.mode.SelectedIndex = 0;
            // The slider runs from 40 to 100 percent. The caption is set by hand to match the
            // starting value of 65, because ValueChanged is attached only afterwards.
            dialogState.threshold = new Slider{ Minimum = 40.0, Maximum = 100.0, Value = 65.0, StepFrequency = 1.0 };
            dialogState.caption = new TextBlock{ Text = "Сходство: от 65%", Foreground = (Brush)Application.Current.Resources["ZennedorTextLilacBrush"] };
            dialogState.threshold.ValueChanged += dialogState.OnThresholdChanged;
            // Switching mode moves the slider to 65 or 85. That raises ValueChanged, so the
            // caption follows the new value.
            dialogState.mode.SelectionChanged += dialogState.OnModeChanged;
            var panel = new StackPanel{ Spacing = 12.0, MaxWidth = 520.0 };
            panel.Children.Add(new TextBlock{ Text = "Образец: " + entry.Name, TextWrapping = TextWrapping.Wrap, FontSize = 12.0 });
            panel.Children.Add(dialogState.scope);
            panel.Children.Add(dialogState.folderRow);
            panel.Children.Add(dialogState.scopeNote);
            panel.Children.Add(dialogState.mode);
            panel.Children.Add(dialogState.caption);
            panel.Children.Add(dialogState.threshold);
            panel.Children.Add(new TextBlock{ Text = "Ниже порог — больше совпадений. Палитра сравнивает цвета; варианты — цвета и рисунок.\nJPG, PNG, WebP, BMP, GIF (первый кадр). Локально, без образца.\nСходство не доказывает совпадение файлов.", TextWrapping = TextWrapping.Wrap, FontSize = 12.0 });
            var dialog = new ContentDialog{ Title = "Найти похожее", Content = panel, XamlRoot = window.Root.XamlRoot, PrimaryButtonText = "Найти", CloseButtonText = "Отмена" };
            // Stays empty unless OnPrimaryClick fills it. That handler runs before the dialog
            // closes.
            dialogState.roots = [];
            // If OnPrimaryClick cancels the click, the dialog stays open. So a Primary result
            // means roots passed its checks.
            dialog.PrimaryButtonClick += dialogState.OnPrimaryClick;
            StyleFmDialog(dialog);
            if(await dialog.ShowAsync() == ContentDialogResult.Primary) {
                // Both flags stay true while filters and selection change. The finally block
                // clears them even if a step throws, and the save, rebuild and reload run only
                // after that.
                window._vm.RestoringTab = true;
                window._restoringTab = true;
                try {
                    window._vm.SimilarityJob?.Cancel();
                    window._vm.SimilarityJob = null;
                    // Index 0 becomes true for palette comparison. The slider is scaled to a
                    // fraction, so 65 becomes 0.65.
                    window._vm.Similarity = new SimilarityRequest(entry, dialogState.mode.SelectedIndex == 0, dialogState.threshold.Value / 100.0, dialogState.roots);
                    window._vm.SearchText = "";
                    window._vm.LargeFilesOnly = false;
                    window._vm.InspectionTool = "similar";
                    // The filter item is enabled before it is made the selected item.
                    window.SimilarityFilterItem.IsEnabled = true;
                    window.InspectionBox.SelectedItem = window.SimilarityFilterItem;
                    window.SearchBox.IsSuggestionListOpen = false;
                } finally {
                    window._vm.RestoringTab = false;
                    window._restoringTab = false;
                }

                window.SaveTabFilters();
                window.UpdateClearSearchButton();
                window.RebuildTabs();
                window._vm.Reload();
            }
        }
    }
    /// <summary>
    /// Holds the dialog's controls so its handlers can read and update each other. The scope
    /// indexes are 0 for the current folder, 1 for a chosen folder and 2 for all drives.
    /// </summary>
    private sealed class SimilarDialogState
    {
        public Grid folderRow;
        public ComboBox scope;
        public TextBlock scopeNote;
        public TextBox folder;
        public TextBlock caption;
        public Slider threshold;
        public ComboBox mode;
        public string[] roots;
        public FindSimilarCommand owner;
        public SimilarDialogState() { }
        internal void OnScopeChanged(object c, SelectionChangedEventArgs d) {
            folderRow.Visibility = scope.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Index 2 shows a note on drives, index 0 repeats the current path, and index 1 shows
            // a generic folder note.
            scopeNote.Text = scope.SelectedIndex == 2 ? "Локальные и съёмные диски. Сетевой путь можно указать отдельно." : scope.SelectedIndex == 0 ? owner.window._vm.CurrentPath : "Выбранная папка и подпапки.";
        }

        internal void OnThresholdChanged(object c, RangeBaseValueChangedEventArgs d) {
            // The "0" format rounds to a whole percent, so 72.6 shows as 73.
            caption.Text = (string)$"Сходство: от {threshold.Value:0}%";
        }

        internal void OnModeChanged(object c, SelectionChangedEventArgs d) {
            threshold.Value = mode.SelectedIndex == 0 ? (double)65 : 85.0;
        }

        internal void OnPrimaryClick(ContentDialog c, ContentDialogButtonClickEventArgs args) {
            try {
                // For all drives, keeps only ready fixed or removable drives, so network drives
                // are excluded. Otherwise one root comes from the trimmed text or the current
                // path. Path.GetFullPath resolves a relative entry against the process working
                // directory and throws on an empty one.
                roots = scope.SelectedIndex == 2 ? DriveInfo.GetDrives().Where((DriveInfo d) => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)).Select((DriveInfo d) => d.RootDirectory.FullName).ToArray() : [Path.GetFullPath(scope.SelectedIndex == 1 ? folder.Text.Trim() : owner.window._vm.CurrentPath)];
                // No ready drive or any missing folder counts as failure. The IOException goes to
                // the catch below like any other error.
                if(roots.Length == 0 || roots.Any((string path) => !Directory.Exists(path)))
                    throw new IOException("Папка или диски недоступны.");
            } catch(Exception ex) {
                // Cancelling the click keeps the dialog open, and the error text replaces the
                // scope note.
                args.Cancel = true;
                scopeNote.Text = "Не удалось начать поиск: " + ex.Message;
            }
        }

        internal async void OnPickFolder(object _, RoutedEventArgs c) {
            try {
                string picked = await owner.window.PickFolderAsync();
                // A null result leaves the typed path unchanged.
                if(picked != null)
                    folder.Text = picked;
            } catch(Exception ex) {
                scopeNote.Text = "Не удалось выбрать папку: " + ex.Message;
            }
        }
    }
    /// <summary>
    /// Pairs the window with the entries captured for a cut command, so OnClick can forward a click to
    /// CutFilesAsync.
    /// </summary>
    private sealed class CutCommand
    {
        public MainWindow window;
        public FileEntry[] entries;
        public CutCommand() { }
        internal async void OnClick(object _, RoutedEventArgs c) {
            await window.CutFilesAsync(entries);
        }
    }
    /// <summary>
    /// Captures a destination path so OnClick can forward a click to PasteFilesAsync.
    /// </summary>
    private sealed class PasteCommand
    {
        public MainWindow window;
        public string destination;
        public PasteCommand() { }
        internal async void OnClick(object _, RoutedEventArgs c) {
            await window.PasteFilesAsync(destination);
        }
    }
    private sealed partial class bn
    {
        /// <summary>
        /// Holds the window and a set of entries. It has no handler of its own.
        /// </summary>
        public MainWindow abp;
        public FileEntry[] entries;
        public bn() { }
    }
}
