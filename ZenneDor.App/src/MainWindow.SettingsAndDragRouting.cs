/*
 * Builds the settings dialog in code, routes drag and drop between the file views, the shell and
 * other programs, brings a file into view after "show in folder", updates the similar-image
 * banner, and saves and restores each folder tab's filters. Drag events reach three Root handlers
 * that look at the real cursor position and send the event to either the work-directory area or
 * the file area. A ShellDropSession is created on the first DragOver over the file area, reused
 * while the cursor stays there, and disposed by EndShellDrop. Reveal requests are stored in
 * _revealFilePath and used up by SelectRevealedFile once the target folder is current. Tab state
 * moves between _vm and the FolderTab list through SaveTabFilters and RestoreTab, with
 * _restoringTab keeping the two from overwriting each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using ZenneDor.Core;
using ZenneDor.Preview;
using WinButton = Microsoft.UI.Xaml.Controls.Button;
using WinStyle = Microsoft.UI.Xaml.Style;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace ZenneDor.App
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Builds the whole dialog on each open and waits until it closes. The finally block clears
        /// every settings field whether ShowAsync completes or throws, so a later open starts from
        /// scratch.
        /// </summary>
        private async void OnSettings(object sender, RoutedEventArgs e)
        {
            // WinUI allows only one ContentDialog open at a time and ShowAsync throws otherwise,
            // so a second click while the dialog is open just returns.
            if (_settingsOpen)
                return;
            _settingsOpen = true;
            try
            {
                var body = new StackPanel
                {
                    Spacing = 18,
                    Margin = new Thickness(0, 0, 24, 0)
                };
                // A row's index in this list is the section number passed to
                // CreateSettingsSection.
                var navigation = new ListView
                {
                    SelectionMode = ListViewSelectionMode.Single,
                    Background = Brush("ZennedorBgBrush"),
                    HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
                };
                // The order of these labels sets the section indices: 0 is "Основные" and 4 is "О
                // программе".
                foreach (string section in new[]
                {
                    "Основные",
                    "Горячие клавиши",
                    "Справочная информация",
                    "Лицензия",
                    "О программе"
                })
                {
                    navigation.Items.Add(new ListViewItem
                    {
                        Content = new TextBlock
                        {
                            Text = section,
                            TextWrapping = TextWrapping.Wrap
                        },
                        MinHeight = 44,
                        FontSize = 13
                    });
                }

                // Two-by-two grid: row 0 holds the heading and the close button, row 1 holds the
                // navigation list in the fixed 174-wide column and the scrolling section body in
                // the rest.
                var layout = new CursorGrid
                {
                    Width = 620,
                    Height = 400,
                    ColumnSpacing = 24,
                    RowSpacing = 20,
                    Background = Brush("ZennedorBgBrush")
                };
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                layout.RowDefinitions.Add(new RowDefinition());
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(174) });
                layout.ColumnDefinitions.Add(new ColumnDefinition());
                var heading = new TextBlock
                {
                    Text = "НАСТРОЙКИ",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("ZennedorTextBrush"),
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
                };
                layout.Children.Add(heading);
                var close = new WinButton
                {
                    Content = new FontIcon { Glyph = "\uE711", FontSize = 20 },
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                    Style = (WinStyle)Microsoft.UI.Xaml.Application.Current.Resources["ZennedorIconButton"]
                };
                AutomationProperties.SetName(close, "Закрыть настройки");
                // Sits in column 1 of row 0 and is right-aligned, so the button appears in the
                // top-right corner above the section body.
                Grid.SetColumn(close, 1);
                layout.Children.Add(close);
                Grid.SetRow(navigation, 1);
                layout.Children.Add(navigation);
                var scroll = new ScrollViewer
                {
                    Content = body,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                // Kept in fields only while the dialog is open, so other members can reach the
                // dialog, its scroll view and its list. The finally block sets them back to null.
                _settingsScroll = scroll;
                _settingsNavigation = navigation;
                SettingsBody = body;
                Grid.SetRow(scroll, 1);
                Grid.SetColumn(scroll, 1);
                layout.Children.Add(scroll);
                var dialog = new ContentDialog
                {
                    Content = layout,
                    XamlRoot = Root.XamlRoot,
                    Background = Brush("ZennedorBgBrush"),
                    BorderBrush = Brush("ZennedorBorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20)
                };
                _settingsDialog = dialog;
                // Theme resources set on the dialog itself override the app-wide values only
                // inside the dialog's tree.
                dialog.Resources["ContentDialogMaxWidth"] = 700d;
                dialog.Resources["ContentDialogTopOverlay"] = Brush("ZennedorBgBrush");
                dialog.Resources["ContentDialogBackground"] = Brush("ZennedorBgBrush");
                dialog.Resources["ContentDialogSeparatorThickness"] = new Thickness(0);
                foreach (string key in new[] { "ScrollBarThumbFill", "ScrollBarThumbBackground", "ScrollBarPanningThumbBackground" })
                    dialog.Resources[key] = Brush("ZennedorAccentBrush");
                foreach (string key in new[] { "ScrollBarThumbFillPointerOver", "ScrollBarThumbFillPressed" })
                    dialog.Resources[key] = Brush("ZennedorAccentLightBrush");
                // These keys take a Color rather than a brush, so the accent brush is cast to
                // SolidColorBrush. Any other brush type throws InvalidCastException here.
                foreach (string key in new[] { "ScrollBarThumbBackgroundColor", "ScrollBarPanningThumbBackgroundColor" })
                    dialog.Resources[key] = ((Microsoft.UI.Xaml.Media.SolidColorBrush)Brush("ZennedorAccentBrush")).Color;
                // An empty state gives the base key: "CheckBoxForeground" + "Unchecked" + "" is
                // "CheckBoxForegroundUnchecked", and with "PointerOver" it becomes
                // "CheckBoxForegroundUncheckedPointerOver". One loop therefore covers the normal,
                // hover and pressed variants.
                foreach (string state in new[] { "", "PointerOver", "Pressed" })
                {
                    foreach (string selection in new[] { "Unchecked", "Checked", "Indeterminate" })
                        dialog.Resources["CheckBoxForeground" + selection + state] = Brush("ZennedorAccentLightBrush");
                    foreach (string control in new[] { "Button", "HyperlinkButton", "ComboBox" })
                        dialog.Resources[control + "Foreground" + state] = Brush("ZennedorAccentLightBrush");
                    foreach (string part in new[] { "Fill", "Stroke" })
                    {
                        // Unchecked boxes use the accent brush and checked boxes the lighter
                        // accent, and the check glyph below is drawn in the background colour over
                        // that fill.
                        dialog.Resources["CheckBoxCheckBackground" + part + "Unchecked" + state] = Brush("ZennedorAccentBrush");
                        dialog.Resources["CheckBoxCheckBackground" + part + "Checked" + state] = Brush("ZennedorAccentLightBrush");
                    }
                    dialog.Resources["CheckBoxCheckGlyphForegroundChecked" + state] = Brush("ZennedorBgBrush");
                }
                foreach (string key in new[] { "TextControlHeaderForeground", "ComboBoxHeaderForeground" })
                    dialog.Resources[key] = Brush("ZennedorAccentLightBrush");
                foreach (string key in new[]
                {
                    "ListViewItemBackgroundSelected",
                    "ListViewItemBackgroundSelectedPointerOver",
                    "ListViewItemBackgroundPointerOver",
                    "ButtonBackground",
                    "ButtonBackgroundPointerOver"
                })
                    dialog.Resources[key] = Brush("ZennedorHoverBrush");
                // Hiding the dialog completes ShowAsync, which lets the await finish and the
                // finally block run.
                close.Click += (_, _) => dialog.Hide();
                // Each selection swaps in a freshly built section. A cleared selection gives -1,
                // which Math.Max turns into 0, so the first section is shown instead of nothing.
                navigation.SelectionChanged += (_, _) =>
                {
                    var selected = navigation.SelectedItem as ListViewItem;
                    int section = selected == null ? -1 : navigation.Items.IndexOf(selected);
                    scroll.Content = CreateSettingsSection(Math.Max(0, section));
                };
                // Set after the handler is attached, so SelectionChanged fires and fills the body
                // with section 0 before the dialog appears.
                navigation.SelectedIndex = 0;
                // The task is stored so other code can wait for the dialog to close while it is
                // open.
                _settingsDialogClosed = dialog.ShowAsync().AsTask();
                await _settingsDialogClosed;
            }
            finally
            {
                _settingsOpen = false;
                _settingsDialog = null;
                _settingsDialogClosed = null;
                _settingsScroll = null;
                _settingsNavigation = null;
            }
        }

        /// <summary>
        /// Both views act as drag sources and drop targets. Each container that appears is passed
        /// to AddDragEvents, and a finished item drag always ends the shell session.
        /// </summary>
        private void InitializeShellDrag()
        {
            foreach (var view in new ListViewBase[] { FileGrid, FileList })
            {
                view.CanDragItems = true;
                view.AllowDrop = true;
                view.DragItemsStarting += OnShellDragStarting;
                view.ContainerContentChanging += OnItemContainerContentChanging;
                view.DragItemsCompleted += OnDragItemsCompleted;
            }
            FileArea.AllowDrop = true;
            Root.AllowDrop = SidebarList.AllowDrop = true;
            // handledEventsToo is true, so Root still gets drag events that the list views or
            // their items have already marked handled. Enter and Over share one handler.
            Root.AddHandler(UIElement.DragEnterEvent, new Microsoft.UI.Xaml.DragEventHandler(OnRoutedDragOver), true);
            Root.AddHandler(UIElement.DragOverEvent, new Microsoft.UI.Xaml.DragEventHandler(OnRoutedDragOver), true);
            Root.AddHandler(UIElement.DropEvent, new Microsoft.UI.Xaml.DragEventHandler(OnRoutedDrop), true);
            // Leaving the window or closing it ends both drop targets, so no ShellDropSession
            // outlives the drag.
            Root.DragLeave += OnRootDragLeave;
            Closed += (_, _) => EndDragTargets();
        }

        /// <summary>
        /// Refuses the drag in the computer view, while a shell drop is running, or when no file
        /// items are selected. Otherwise it offers copy, move and link together and lets the drop
        /// target choose.
        /// </summary>
        private void OnShellDragStarting(object sender, DragItemsStartingEventArgs e)
        {
            var items = e.Items.OfType<FileItemViewModel>().ToArray();
            if (_vm.IsComputer || _shellDropping || items.Length == 0)
            {
                e.Cancel = true;
                return;
            }
            try
            {
                string[] paths = items.Select(i => i.Entry.FullName).ToArray();
                ShellDropSession.SetSource(e.Data, paths);
                e.Data.RequestedOperation = DataPackageOperation.Copy | DataPackageOperation.Move | DataPackageOperation.Link;
                App.Log("shell-dnd source paths=" + JsonSerializer.Serialize(paths));
            }
            catch (Exception ex)
            {
                // Any failure while filling the package cancels the drag, so no drag starts with
                // missing data.
                e.Cancel = true;
                App.Log("shell-dnd source failed: " + ex);
            }
        }

        /// <summary>
        /// Uses the window's cursor position instead of the event position and divides by
        /// RasterizationScale to get DIPs. At scale 1.5, client (300, 150) becomes (200, 100), the
        /// same units as ShellBounds.
        /// </summary>
        private bool TryGetShellCursor(out Windows.Foundation.Point point)
        {
            point = default;
            if (!WindowMouseInput.TryGetClientCursor(WinRT.Interop.WindowNative.GetWindowHandle(this), out var client))
                return false;
            double scale = Root.XamlRoot.RasterizationScale;
            point = new Windows.Foundation.Point(client.X / scale, client.Y / scale);
            return true;
        }

        /// <summary>
        /// Maps the element's own rectangle into Root coordinates so it can be compared with the
        /// point from TryGetShellCursor.
        /// </summary>
        private Windows.Foundation.Rect ShellBounds(FrameworkElement element)
            => element.TransformToVisual(Root)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));

        /// <summary>
        /// Returns the folder, .lnk or .exe under the cursor. The first container under the cursor
        /// ends the scan: an ordinary file such as "a.txt" falls through to the current folder.
        /// Returns null outside the file area or the active view, and also when the current
        /// location is not an existing plain folder.
        /// </summary>
        private string ShellTargetAt()
        {
            if (!TryGetShellCursor(out var cursor) || !ShellBounds(FileArea).Contains(cursor))
                return null;
            var view = ActiveFileView;
            if (!ShellBounds(view).Contains(cursor))
                return null;
            foreach (var container in VisibleFileContainers(view))
            {
                if (ShellBounds(container).Contains(cursor) && view.ItemFromContainer(container) is FileItemViewModel item)
                {
                    string extension = Path.GetExtension(item.Entry.FullName);
                    if (item.Entry.IsFolder || extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        return item.Entry.FullName;
                    break;
                }
            }
            return _vm.IsPlainFolder && Directory.Exists(_vm.CurrentPath) ? _vm.CurrentPath : null;
        }

        /// <summary>
        /// Returns None while a drop is being carried out, when there are no source paths, or when
        /// any source path no longer exists. The session is built from the first DragOver's
        /// DataView and reused until EndShellDrop.
        /// </summary>
        private uint ProposeShellDrop(Microsoft.UI.Xaml.DragEventArgs e)
        {
            if (_shellDropping)
                return (uint)DataPackageOperation.None;
            if (_shellDrop == null)
            {
                _shellDrop = new ShellDropSession(e.DataView);
                App.Log($"shell-dnd enter: source paths={JsonSerializer.Serialize(_shellDrop.Paths)}; formats={string.Join(",", e.DataView.AvailableFormats)}; allowed={e.AllowedOperations}");
            }
            if (_shellDrop.Paths.Length == 0 || _shellDrop.Paths.Any(p => !File.Exists(p) && !Directory.Exists(p)))
                return (uint)DataPackageOperation.None;
            var target = ShellTargetAt();
            // Checks DropShell.Program again only when the target differs, ignoring case, from the
            // session's TargetPath, not on every pointer move.
            if (!string.Equals(target, _shellDrop.TargetPath, StringComparison.OrdinalIgnoreCase))
                _shellTargetIsApplication = target != null && DropShell.Program(target) != null;
            uint oleKeys = ShellDropSession.CurrentOleKeyState(e.Modifiers);
            uint accepted;
            try
            {
                accepted = _shellDrop.Over(target, oleKeys, (uint)e.AllowedOperations);
            }
            catch
            {
                App.Log("shell-dnd target failed: " + target);
                throw;
            }
            // The caption is empty when nothing is accepted. For an application it names the
            // program, and otherwise it names the effect and the folder. A target of "C:\Docs\" is
            // trimmed to "C:\Docs", so the caption reads "Копировать в «Docs»" and not an empty
            // name.
            e.DragUIOverride.Caption = accepted == (uint)DataPackageOperation.None ? ""
                : _shellTargetIsApplication ? "Передать в «" + Path.GetFileNameWithoutExtension(target) + "»"
                : (accepted == (uint)DataPackageOperation.Move ? "Переместить" : accepted == (uint)DataPackageOperation.Link ? "Создать ярлык" : "Копировать")
                    + " в «" + Path.GetFileName(Path.TrimEndingDirectorySeparator(target)) + "»";
            string diagnostic = $"source paths={JsonSerializer.Serialize(_shellDrop.Paths)}; drop target={target ?? "none"}; key state={e.Modifiers}; OLE keys=0x{oleKeys:X}; Alt={(oleKeys & 32) != 0}; Windows proposed effect={(DataPackageOperation)_shellDrop.WindowsProposedEffect}; accepted effect={(DataPackageOperation)accepted}";
            // DragOver fires over and over, so a log line is written only when the key state,
            // target or effect changes.
            if (diagnostic != _lastShellDiagnostic)
            {
                _lastShellDiagnostic = diagnostic;
                // The result is ignored, and a failed read logs the default point.
                TryGetShellCursor(out var physical);
                App.Log($"shell-dnd over: {diagnostic}; cursor root DIP={physical}; XAML event DIP={e.GetPosition(Root)}; scale={Root.XamlRoot.RasterizationScale}");
            }
            return accepted;
        }

        /// <summary>
        /// The work-directory area is checked first and ends any shell session, so only one target
        /// is live. Outside the file area the event is left unhandled so other handlers still see
        /// it. Any exception rejects the drop and ends both targets.
        /// </summary>
        private void OnRoutedDragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
        {
            if (!TryGetShellCursor(out var cursor))
            {
                EndDragTargets();
                return;
            }
            try
            {
                if (IsWorkDirectoryDropArea(cursor))
                {
                    e.Handled = true;
                    EndShellDrop();
                    e.AcceptedOperation = ProposeWorkDirectoryDrop(e);
                    return;
                }
                EndWorkDirectoryDrop();
                if (!ShellBounds(FileArea).Contains(cursor))
                {
                    EndShellDrop();
                    return;
                }
                e.Handled = true;
                e.AcceptedOperation = (DataPackageOperation)ProposeShellDrop(e);
            }
            catch (Exception ex)
            {
                e.AcceptedOperation = DataPackageOperation.None;
                EndDragTargets();
                App.Log("shell-dnd over failed: " + ex);
            }
        }

        /// <summary>
        /// Uses the same area checks as DragOver, so the drop reaches the handler that proposed the
        /// effect. A drop anywhere else only ends the targets.
        /// </summary>
        private void OnRoutedDrop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
        {
            if (!TryGetShellCursor(out var cursor))
                EndDragTargets();
            else if (IsWorkDirectoryDropArea(cursor))
                OnWorkDirectoryDrop(e);
            else if (ShellBounds(FileArea).Contains(cursor))
                OnShellDrop(sender, e);
            else
                EndDragTargets();
        }

        private void EndDragTargets()
        {
            EndShellDrop();
            EndWorkDirectoryDrop();
        }

        /// <summary>
        /// The field is cleared before Dispose, so a call made during disposal sees no session.
        /// With no session the call just resets the diagnostic and application flags.
        /// </summary>
        private void EndShellDrop()
        {
            var session = _shellDrop;
            _shellDrop = null;
            _lastShellDiagnostic = null;
            _shellTargetIsApplication = false;
            session?.Dispose();
        }

        /// <summary>
        /// Trimming first makes a folder path "C:\A\B\" give "C:\A" and not "C:\A\B". For a drive
        /// root GetDirectoryName returns null, so the status line reports the folder as
        /// unavailable.
        /// </summary>
        private MenuFlyoutItem CreateShowInFolderItem(string path, bool newTab = false)
        {
            var item = new MenuFlyoutItem { Text = newTab ? "Показать в папке на новой вкладке" : "Показать в папке" };
            item.Click += delegate
            {
                string folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
                if (folder == null || !Directory.Exists(folder))
                {
                    StatusText.Text = "Папка недоступна: " + folder;
                    return;
                }
                // Saves the current search before navigation replaces the folder.
                SaveSearchQuery();
                if (newTab)
                    OpenFolderTab(folder);
                else
                    _vm.NavigateTo(folder);
                // Stored after navigation starts, so SelectRevealedFile can pick the file once
                // that folder is current and its items are loaded.
                _revealFilePath = path;
                SearchBox.IsSuggestionListOpen = false;
            };
            return item;
        }

        /// <summary>
        /// Drops the request if the current folder is not the file's parent. Keeps it if the item
        /// is not listed yet, so a later call can still select it. The queued scroll steps do
        /// nothing if _positionGeneration changed or the item was removed in the meantime.
        /// </summary>
        private void SelectRevealedFile(bool center = false)
        {
            string path = _revealFilePath;
            if (path == null) return;
            if (!string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)), _vm.CurrentPath, StringComparison.OrdinalIgnoreCase))
            {
                _revealFilePath = null;
                return;
            }
            var item = _vm.Items.FirstOrDefault(c => string.Equals(c.Entry.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;
            _revealedDuringReload = true;
            _revealFilePath = null;
            // Selects the item in whichever view is visible, so the list and grid layouts both
            // work.
            var view = (FileList.Visibility == Visibility.Visible ? (ListViewBase)FileList : FileGrid);
            view.SelectedItems.Clear();
            view.SelectedItems.Add(item);
            int generation = _positionGeneration;
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (generation != _positionGeneration || !_vm.Items.Contains(item))
                    return;
                view.ScrollIntoView(item);
                if (!center)
                    return;
                // Centering needs a realized container, so layout runs and a second low-priority
                // pass measures it. With offset 100, container top 300, height 40 and viewport
                // 400, the new offset is 100 + 300 + 20 - 200 = 220, clamped to the scrollable
                // range.
                view.UpdateLayout();
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    if (generation != _positionGeneration || !_vm.Items.Contains(item))
                        return;
                    view.UpdateLayout();
                    if (view.ContainerFromItem(item) is not FrameworkElement container
                        || FindDescendant<ScrollViewer>(view) is not { } scroll)
                        return;
                    double top = container.TransformToVisual(scroll).TransformPoint(default).Y;
                    scroll.ChangeView(null, Math.Clamp(scroll.VerticalOffset + top + container.ActualHeight / 2 - scroll.ViewportHeight / 2, 0, scroll.ScrollableHeight), null, true);
                });
            });
        }

        /// <summary>
        /// Returns early while the banner or _vm is not set yet. The progress bar and wait hint
        /// show only while a "similar" search is running.
        /// </summary>
        private void UpdateSimilarityBanner()
        {
            if (SimilarityBanner == null || _vm == null)
                return;
            bool visible = _vm.InspectionTool == "similar";
            bool progressVisible = visible && _vm.SearchInProgress;
            SimilarityBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            SimilarityProgressBar.IsIndeterminate = progressVisible;
            SimilarityProgressBar.Visibility = SimilarityWaitHint.Visibility = progressVisible
                ? Visibility.Visible : Visibility.Collapsed;
            SimilarityHeading.Text = progressVisible ? "Идёт поиск похожих изображений…" : "Результаты поиска похожих";
            SimilarityProgressText.Text = _vm.SearchNotice;
            // Null Roots fall back to the current path. Minimum is shown as a percentage, so 0.85
            // appears as about 85%, with spacing set by the culture.
            SimilarityScopeText.Text = _vm.Similarity is { } request
                ? "Искать в: " + string.Join(", ", request.Roots ?? [_vm.CurrentPath])
                    + " · " + (request.Palette ? "По палитре" : "Варианты картинки")
                    + $" · От {request.Minimum:P0}"
                : "";
        }

        /// <summary>
        /// The click opens the similar-images dialog for the entry (FindSimilarCommand.OnClick). A search starts only
        /// when the primary button closes it.
        /// </summary>
        private MenuFlyoutItem CreateSimilarityItem(FileEntry entry)
        {
            var item = new MenuFlyoutItem { Text = "Найти похожее…" };
            item.Click += new FindSimilarCommand { window = this, entry = entry }.OnClick;
            return item;
        }

        /// <summary>
        /// Does nothing while RestoreTab is applying values, so the half-restored _vm state does
        /// not overwrite the tab. Also does nothing when _activeTab is outside the list.
        /// </summary>
        private void SaveTabFilters()
        {
            if (_restoringTab || _activeTab < 0 || _activeTab >= _tabs.Count) return;
            var tab = _tabs[_activeTab];
            tab.Search = _vm.SearchText;
            tab.LargeOnly = _vm.LargeFilesOnly;
            tab.Threshold = _vm.LargeFileThresholdBytes;
            tab.Tool = _vm.InspectionTool;
            tab.Similarity = _vm.Similarity;
            tab.SimilarityJob = _vm.SimilarityJob;
        }
        /// <summary>
        /// Saves the old tab's filters before the new tab is appended and made active, then loads
        /// the new tab's state.
        /// </summary>
        private void OpenFolderTab(string path)
        {
            SaveTabFilters();
            _tabs.Add(new FolderTab(path));
            _activeTab = _tabs.Count - 1;
            RestoreTab();
        }
        /// <summary>
        /// Both restore flags stay set while the tab's values are copied into _vm and the controls,
        /// and are cleared even if a setter throws. Navigation runs after they are cleared, without
        /// a history entry.
        /// </summary>
        private void RestoreTab()
        {
            var tab = _tabs[_activeTab];
            _restoringTab = _vm.RestoringTab = true;
            try
            {
                _vm.Similarity = tab.Similarity;
                _vm.SimilarityJob = tab.SimilarityJob;
                SimilarityFilterItem.IsEnabled = tab.Similarity != null;
                _vm.SearchText = tab.Search;
                _vm.LargeFilesOnly = tab.LargeOnly;
                _vm.LargeFileThresholdBytes = tab.Threshold;
                _vm.InspectionTool = tab.Tool;
                RestoreSizeSelection();
                // "all" clears the selection. Any other tool selects the item whose Tag matches,
                // or nothing if no item matches.
                InspectionBox.SelectedItem = tab.Tool == "all" ? null : InspectionBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == tab.Tool);
                SearchBox.IsSuggestionListOpen = false;
            }
            finally { _restoringTab = _vm.RestoringTab = false; }
            _vm.NavigateTo(tab.Path, pushHistory: false, restoreTabState: true);
            SyncSidebarSelection(); RebuildTabs();
        }

        /// <summary>
        /// The entries are fixed when the menu is built. Clicking cuts them to the clipboard
        /// (CutFilesAsync, through CutCommand.OnClick).
        /// </summary>
        private MenuFlyoutItem CreateCutItem(FileEntry[] entries)
        {
            var item = new MenuFlyoutItem { Text = "Вырезать", KeyboardAcceleratorTextOverride = "Ctrl+X" };
            item.Click += new CutCommand { window = this, entries = entries }.OnClick;
            return item;
        }

        /// <summary>
        /// Reads what a dropped path or a drop target stands for. Only FolderTarget touches the
        /// disk, with an existence check, and Program reads a shortcut through WScript.Shell.
        /// </summary>
        private static class DropShell
        {
            /// <summary>The folder a dropped path names, or null when it is not an existing folder.</summary>
            public static string? FolderTarget(string path) => Directory.Exists(path) ? path : null;

            /// <summary>
            /// A work-directory drop only adds a link, so the effect is Link when the source allows
            /// it and otherwise Copy or None; it is never Move, which would let the source delete.
            /// </summary>
            public static uint FolderReferenceEffect(uint allowed)
                => (allowed & (uint)DataPackageOperation.Link) != 0 ? (uint)DataPackageOperation.Link : allowed & (uint)DataPackageOperation.Copy;

            /// <summary>
            /// The program an .exe, or a shortcut to an .exe, starts; null for anything else.
            /// </summary>
            public static DropProgram? Program(string path)
            {
                string extension = Path.GetExtension(path);
                if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    return File.Exists(path) ? new DropProgram(path, "", Path.GetDirectoryName(path) ?? "") : null;
                if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    return null;
                dynamic? shell = null; dynamic? shortcut = null;
                try
                {
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                    shortcut = shell.CreateShortcut(path);
                    string target = shortcut.TargetPath;
                    return target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? new DropProgram(target, (string)shortcut.Arguments, (string)shortcut.WorkingDirectory) : null;
                }
                finally
                {
                    if (shortcut != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                    if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
            }
        }
    }
}
