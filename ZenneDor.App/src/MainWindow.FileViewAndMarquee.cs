/*
 * Partial of the main window that covers four jobs. It rebuilds what the file list and grid show
 * from the view model's items, applying the current sort, grouping or duplicates-only mode and
 * keeping the selection and scroll position. It wires periodic checks of the stored licence and
 * builds a licence settings card whose buttons all run through one shared busy and error state,
 * turning licence states and exceptions into status text. It also implements box (marquee)
 * selection with pointer handlers that share the `_marquee*` fields, which `StopMarquee` always
 * resets.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ZenneDor.Core;
using ZenneDor.Core.Licensing;
using ZenneDor.Metadata;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.WindowManagement;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The source is chosen in priority order: grouped groups if duplicates-only or a group field
    /// is set, then a sorted copy if a sort field is set, otherwise the view model's own
    /// collection. Selection and scroll are captured first because swapping `ItemsSource` resets
    /// both.
    /// </summary>
    private void RefreshFileView(bool preservePosition = true)
    {
        UpdateSortHeaders();
        // The grid is the active view when visible, otherwise the list; both controls always get
        // the same source below.
        var view = FileGrid.Visibility == Visibility.Visible ? (ListViewBase)FileGrid : FileList;
        var position = CaptureViewPosition();
        var selectedItems = view.SelectedItems.OfType<FileItemViewModel>().ToArray();
        IEnumerable<FileItemViewModel> ordered = _vm.Items;
        // An empty sort field keeps the view model's order unchanged.
        if (_sortField != "")
        {
            // For "size", a folder sorts by `TryGetFolderSize` when that succeeds and by
            // `SizeBytes` otherwise. Any unrecognised field falls back to the upper-cased name.
            Func<FileItemViewModel, IComparable> key = _sortField switch
            {
                "size" => item => item.Entry.IsFolder && MainViewModel.TryGetFolderSize(item.Entry.FullName, out var size) ? size : item.Entry.SizeBytes,
                "date" => item => item.Entry.ModifiedUtc,
                "created" => item => item.Entry.CreatedUtc,
                "type" => item => item.Entry.Extension.ToUpperInvariant(),
                _ => item => item.Entry.Name.ToUpperInvariant()
            };
            // This is a deferred LINQ query that runs only in the grouping or copy loop below. The
            // ordering is stable, so ties keep view model order.
            ordered = _sortDescending ? ordered.OrderByDescending(key) : ordered.OrderBy(key);
        }
        // Duplicates-only wins over the group field.
        if (_vm.DuplicatesOnly || _groupField != "")
        {
            // Duplicates are keyed by `DuplicateGroupKey`. Otherwise items are keyed by folder or
            // extension, by local modification day, or (by default) by size bucket. Example: a 5
            // MB file (5,242,880 bytes) is at least 1,048,576 and below 104,857,600, so it lands
            // in the middle bucket.
            var groups = ordered.GroupBy(item => _vm.DuplicatesOnly ? item.DuplicateGroupKey : _groupField switch
            {
                "type" => item.Entry.IsFolder ? "Папки" : string.IsNullOrEmpty(item.Entry.Extension) ? "Без расширения" : item.Entry.Extension.TrimStart('.').ToUpperInvariant(),
                "date" => item.Entry.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                _ => item.Entry.IsFolder ? "Папки" : item.Entry.SizeBytes == 0 ? "Пустые" : item.Entry.SizeBytes < 1048576 ? "Меньше 1 МБ" : item.Entry.SizeBytes < 100 * 1048576 ? "1–100 МБ" : "100 МБ и больше"
            });
            // The shared `_duplicateGroups` is cleared and refilled in place rather than replaced.
            _duplicateGroups.Clear();
            // Duplicate groups keep their order of first appearance and get an empty title. Other
            // groups are sorted by key and titled with it.
            foreach (var group in _vm.DuplicatesOnly ? groups : groups.OrderBy(g => g.Key))
            {
                var duplicateGroup = new DuplicateGroup(group.Key) { Title = _vm.DuplicatesOnly ? "" : group.Key };
                foreach (var item in group)
                    duplicateGroup.Add(item);
                _duplicateGroups.Add(duplicateGroup);
            }
            // Both controls bind to the grouped view from `_duplicateSource`.
            FileList.ItemsSource = FileGrid.ItemsSource = _duplicateSource.View;
        }
        else if (_sortField != "")
        {
            // `_orderedItems` is refilled in place with the sorted sequence.
            _orderedItems.Clear();
            foreach (var item in ordered)
                _orderedItems.Add(item);
            FileList.ItemsSource = FileGrid.ItemsSource = _orderedItems;
        }
        else
        {
            // Unsorted, ungrouped mode binds the view model's collection itself, so its own
            // changes show directly.
            FileList.ItemsSource = FileGrid.ItemsSource = _vm.Items;
        }
        // Only items still present in the new source are reselected, and never added twice.
        foreach (var item in selectedItems)
            if (view.Items.Contains(item) && !view.SelectedItems.Contains(item))
                view.SelectedItems.Add(item);
        // The old position is restored unless a reload is in progress. When `preservePosition` is
        // false, scrolling to the top is queued on the dispatcher so it runs after the new source
        // is laid out, with animation disabled.
        if (!_viewReloading && preservePosition) RestoreViewPosition(position);
        else if (!preservePosition) DispatcherQueue.TryEnqueue(() => FindDescendant<ScrollViewer>(view)?.ChangeView(null, 0, null, true));
    }
    
    
    
/// <summary>
/// Ignored while `_vm` is null or a tab is being restored, so programmatic selection can't
/// overwrite the tool. Choosing "all" clears the box back to no selection.
/// </summary>
private void OnInspectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Комбобокс в шапке Просмотрщика: сам ничего не оформляет — только передаёт выбор в главный режим.
        if (_vm == null || _restoringTab) return;
        if (sender is ComboBox { SelectedItem: ComboBoxItem { Tag: string tool } })
        {
            _vm.InspectionTool = tool;
            
            if (tool == "all") InspectionBox.SelectedIndex = -1;
        }
    }
    
    
    
/// <summary>
/// Without a licensing service nothing is wired. The stored licence is checked once on the first
/// `Root.Loaded` (the flag guards repeat Loaded events), then every two minutes once that first
/// check completes, and once more on close, when the timer stops. After that first check the
/// startup licence dialog and the startup update check run once.
/// </summary>
private void InitializeClientLicensing()
{
var profile = _services.Licensing; if (profile == null) return;
var timer = DispatcherQueue.CreateTimer();
timer.Interval = TimeSpan.FromMinutes(2); timer.Tick += async (_, _) => await check();
bool loaded = false;
Root.Loaded += async (_, _) => { if (!loaded) { loaded = true; await check(); timer.Start(); await ShowStartupLicensingAsync(profile.Session); await CheckStartupUpdateAsync(); } };
Closed += async (_, _) => await check(); Closed += (_, _) => timer.Stop();
// The session refreshes the stored licence only when its check is due and keeps a refusal in
// LastError; what it still throws is logged by type, so a background check never ends the app.
async Task check()
{
try { await profile.Session.RefreshAsync(onlyIfDue: true); }
catch (Exception error) { App.Log("license check: " + error.GetType().Name); }
}
}
/// <summary>
/// Without a licensing service the card shows only a message. Otherwise every button runs its
/// action through `save`, and `render` redraws status, error and button states.
/// </summary>
private void AddClientLicensePanel(StackPanel container)
{
var card = new StackPanel { Spacing = 12 }; container.Children.Add(card);
var title = SettingsText("Лицензия FileTouch", false); title.Foreground = (Brush)Application.Current.Resources["ZennedorTextBrush"]; card.Children.Add(title);
var profile = _services.Licensing; if (profile == null) { card.Children.Add(SettingsText("Не удалось прочитать лицензию. Сохранённые данные не изменены.", true)); return; }
var session = profile.Session; var status = SettingsText("", false);
card.Children.Add(new Border { Style = (Style)Application.Current.Resources["ZennedorCard"], Padding = new Thickness(12), Child = status });
card.Children.Add(SettingsText("В Pro Trial доступны все функции. После окончания Trial приложение переходит в Free: без редактора изображений и извлечения медиа.", true));
// `busy` and `actionError` are locals captured by `save` and `render`, so each card built here has
// its own state.
var busy = false; string? actionError = null;
card.Children.Add(SettingsText("Лицензионный ключ", false));
var key = new PasswordBox { HorizontalAlignment = HorizontalAlignment.Stretch };
var activate = new Button { Content = "Активировать", VerticalAlignment = VerticalAlignment.Stretch };
var inputRow = new Grid { ColumnSpacing = 8 };
inputRow.ColumnDefinitions.Add(new ColumnDefinition());
inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
inputRow.Children.Add(key); Grid.SetColumn(activate, 1); inputRow.Children.Add(activate); card.Children.Add(inputRow);
AutomationProperties.SetName(key, "Лицензионный ключ");
var error = SettingsText("", true); error.Visibility = Visibility.Collapsed; card.Children.Add(error);
var refresh = new Button { Content = "Повторить проверку" }; card.Children.Add(refresh);
var deactivate = new Button { Content = "Деактивировать это устройство" }; card.Children.Add(deactivate);
var start = new Button { Content = "Начать 30-дневный Pro Trial" }; card.Children.Add(start);
AddFileTouchUpdates(card);
// The key is trimmed and a null password becomes empty. The box is cleared only when activation
// does not throw.
activate.Click += async (_, _) => await save(async () => await session.ActivateAsync((key.Password ?? "").Trim(), App.DisplayVersion), () => key.Password = "");
start.Click += async (_, _) => await save(() => session.TrialAsync(App.DisplayVersion));
refresh.Click += async (_, _) => await save(() => session.RefreshAsync());
deactivate.Click += async (_, _) => await save(() => session.DeactivateAsync());
key.PasswordChanged += (_, _) => apply();
// The card unsubscribes on `Unloaded`, so a discarded card stops reacting to session changes.
// `apply` accepts calls from any thread.
session.Changed += apply;
card.Unloaded += (_, _) => session.Changed -= apply;
apply();
void apply()
{
// Renders directly on the UI thread, otherwise queues `render` onto the container's dispatcher.
if (container.DispatcherQueue.HasThreadAccess) render();
else _ = container.DispatcherQueue.TryEnqueue(render);
}
void render()
{
var state = session.Snapshot;
status.Text = LicenseStatusText(state);
// An error from the last button action takes precedence over the state's own error. Empty text
// collapses the line.
error.Text = actionError ?? session.LastError ?? ""; error.Visibility = error.Text == "" ? Visibility.Collapsed : Visibility.Visible;
// A trial can start only with no licence, an invalid one, or a token whose type is "trial". While
// busy, every button is disabled.
bool canStart = state.Mode == FmLicenseMode.Free || state.Mode == FmLicenseMode.Invalid || state.Token?.LicenseType == "trial";
activate.IsEnabled = !busy; refresh.IsEnabled = !busy; deactivate.IsEnabled = !busy; start.IsEnabled = !busy && canStart;
}
async Task save(Func<Task> action, Action? succeeded = null)
{
// Buttons disable before the action runs. `succeeded` runs only if the action didn't throw.
// Exceptions are mapped to text and not rethrown, and `finally` re-enables the buttons either way.
busy = true; actionError = null; apply();
try { await action(); succeeded?.Invoke(); }
catch (Exception error) { actionError = LicenseActionError(error); }
finally { busy = false; apply(); }
}
}
/// <summary>
/// The trial line shows the token's expiry in local time; a null expiry leaves just the prefix. The
/// default branch adds a note when the token's type is "trial".
/// </summary>
private static string LicenseStatusText(ZenneDor.Core.Licensing.FmLicenseSnapshot state)
{
return state.Mode switch
{
FmLicenseMode.Full => "Pro · лицензия подтверждена",
FmLicenseMode.Trial => "Pro Trial · до " + state.Token.LicenseExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
FmLicenseMode.OfflineExpired => "Нужна проверка лицензии через интернет. Сохранённая лицензия не удалена.",
FmLicenseMode.Invalid => "Не удалось проверить сохранённую лицензию или её привязку к этому устройству.",
FmLicenseMode.Denied => "Сервер не подтверждает права этой лицензии. Повторите проверку или введите другой ключ.",
_ => state.Token?.LicenseType == "trial" ? "Free · 30-дневный Pro Trial завершён" : "Free"
};
}
/// <summary>
/// Specific backend codes are matched first, then any other backend error, then network failures
/// and cancellations, then invalid data. Reordering would let the generic arms swallow the specific
/// ones.
/// </summary>
private static string LicenseActionError(Exception error)
{
return error switch
{
FmV2BackendException { Code: "license_not_found" or "unknown_license" } => "Лицензионный ключ не найден. Проверьте введённый ключ.",
FmV2BackendException { Code: "device_limit_reached" } => "Достигнут лимит устройств этой лицензии.",
FmV2BackendException { Code: "license_expired" or "server_license_expired" } => "Срок лицензии или Trial закончился.",
FmV2BackendException { Code: "license_revoked" or "license_disabled" or "license_inactive" } => "Лицензия отозвана или отключена.",
FmV2BackendException { Code: "rate_limited" } => "Слишком много запросов. Повторите попытку позже.",
FmV2BackendException => "Не удалось выполнить операцию. Повторите попытку позже.",
HttpRequestException or OperationCanceledException => "Не удалось связаться с сервером. Проверьте подключение и повторите попытку. Сохранённая лицензия не изменена.",
InvalidDataException => "Не удалось проверить ответ сервера или привязку лицензии. Сохранённая лицензия не изменена.",
_ => "Не удалось выполнить операцию. Повторите попытку позже."
};
}
    /// <summary>
    /// The gradient stops are spread evenly: six colours give offsets 0, 0.2, 0.4, 0.6, 0.8 and 1,
    /// and the first and last colour match. The overlay spans both rows. The handlers pass `true`
    /// so they still fire for pointer events that child controls already handled.
    /// </summary>
    private void InitializeMarquee()
    {
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        string[] colors = ["#E798AC", "#F0C85B", "#91D7AE", "#99C7EA", "#AF94E5", "#E798AC"];
        for (int i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop { Color = XamlHelper.ColorFromHex(colors[i]), Offset = i / (double)(colors.Length - 1) });
        _marquee.Stroke = brush;
        _marqueeOverlay.Children.Add(_marquee);
        Grid.SetRowSpan(_marqueeOverlay, 2);
        FileArea.Children.Add(_marqueeOverlay);
        FileArea.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnMarqueePressed), true);
        FileArea.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnMarqueeMoved), true);
        FileArea.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnMarqueeReleased), true);
        FileArea.PointerCaptureLost += OnMarqueeReleased;
        FileArea.PointerCanceled += OnMarqueeReleased;
        // A resize, a reset of the items, or window deactivation cancels any drag in progress.
        FileArea.SizeChanged += (_, _) => StopMarquee();
        _vm.Items.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) StopMarquee(); };
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) StopMarquee(); };
    }
    /// <summary>
    /// Only a left-button press on empty area starts a box. Walking up from the hit element, any
    /// item, scroll bar, thumb, button or `ListHeader` aborts, as does a chain that never reaches
    /// `FileArea`.
    /// </summary>
    private void OnMarqueePressed(object sender, PointerRoutedEventArgs e)
    {
        if (!e.GetCurrentPoint(FileArea).Properties.IsLeftButtonPressed) return;
        var source = e.OriginalSource as DependencyObject;
        for (; source != null && source != FileArea; source = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(source))
            if (source is ListViewItem or GridViewItem or ScrollBar or Thumb or Button || source == ListHeader) return;
        if (source != FileArea) return;
        _marqueeList = FileGrid.Visibility == Visibility.Visible ? FileGrid : FileList;
        _marqueeList.Focus(FocusState.Programmatic);
        _marqueeInitial.Clear();
        // With Ctrl held, the current selection is kept as a base that every box adds to; without
        // Ctrl it is cleared.
        bool additive = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        if (additive) foreach (var item in _marqueeList.SelectedItems) _marqueeInitial.Add(item);
        else _marqueeList.SelectedItems.Clear();
        _marqueeStart = e.GetCurrentPoint(FileArea).Position;
        // If capture fails, `_marqueeList` is nulled so later moves are ignored.
        if (!FileArea.CapturePointer(e.Pointer)) _marqueeList = null;
        else { _marqueePointer = e.Pointer; e.Handled = true; }
    }
    private void OnMarqueeMoved(object sender, PointerRoutedEventArgs e)
    {
        // Only the capturing pointer counts. If the left button is found released without a
        // release event, the drag ends here.
        if (_marqueePointer?.PointerId != e.Pointer.PointerId || _marqueeList == null) return;
        if (!e.GetCurrentPoint(FileArea).Properties.IsLeftButtonPressed) { StopMarquee(); return; }
        var position = e.GetCurrentPoint(FileArea).Position;
        // The point is clamped to `FileArea`, and the rectangle is normalised from the start and
        // current points.
        position.X = Math.Clamp(position.X, 0, FileArea.ActualWidth); position.Y = Math.Clamp(position.Y, 0, FileArea.ActualHeight);
        var rect = new Windows.Foundation.Rect(Math.Min(position.X, _marqueeStart.X), Math.Min(position.Y, _marqueeStart.Y), Math.Abs(position.X - _marqueeStart.X), Math.Abs(position.Y - _marqueeStart.Y));
        // Until the box is shown, movement under 4 px in both directions is ignored. Example: a
        // 3×2 px jitter draws nothing and changes no selection.
        if (_marquee.Visibility == Visibility.Collapsed && rect.Width < 4 && rect.Height < 4) return;
        Canvas.SetLeft(_marquee, rect.X); Canvas.SetTop(_marquee, rect.Y); _marquee.Width = rect.Width; _marquee.Height = rect.Height; _marquee.Visibility = Visibility.Visible;
        // Hits start from the Ctrl base and add every realised container that strictly overlaps
        // the box; containers that only touch its edge don't count.
        var hits = new HashSet<object?>(_marqueeInitial);
        foreach (var container in VisibleFileContainers(_marqueeList))
        {
            var bounds = container.TransformToVisual(FileArea).TransformBounds(new Windows.Foundation.Rect(0, 0, container.ActualWidth, container.ActualHeight));
            if (bounds.Right > rect.Left && bounds.Left < rect.Right && bounds.Bottom > rect.Top && bounds.Top < rect.Bottom && _marqueeList.ItemFromContainer(container) is FileItemViewModel item) hits.Add(item);
        }
        bool changed = false;
        // The flag stays true during these edits and is reset in `finally` even on failure.
        // Selection is diffed toward the hits, and `RefreshFileSelection` runs only if something
        // changed.
        _updatingMarqueeSelection = true;
        try
        {
            foreach (var item in _marqueeList.SelectedItems.ToArray())
                if (!hits.Contains(item)) { _marqueeList.SelectedItems.Remove(item); changed = true; }
            foreach (var item in hits)
                if (!_marqueeList.SelectedItems.Contains(item)) { _marqueeList.SelectedItems.Add(item); changed = true; }
        }
        finally { _updatingMarqueeSelection = false; }
        if (changed) RefreshFileSelection(_marqueeList);
        e.Handled = true;
    }
    /// <summary>
    /// Recursive walk that yields item containers without descending into them. Virtualised items
    /// with no container are never seen, so they can't be hit.
    /// </summary>
    private static IEnumerable<ContentControl> VisibleFileContainers(DependencyObject parent)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is ListViewItem or GridViewItem) yield return (ContentControl)child;
            else foreach (var container in VisibleFileContainers(child)) yield return container;
        }
    }
    /// <summary>
    /// Release, capture loss and cancel all end here, but only for the capturing pointer.
    /// </summary>
    private void OnMarqueeReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_marqueePointer?.PointerId != e.Pointer.PointerId) return;
        StopMarquee();
        e.Handled = true;
    }
    /// <summary>
    /// State is cleared before capture is released. If releasing raises `PointerCaptureLost`, the
    /// re-entrant `OnMarqueeReleased` finds no pointer and returns.
    /// </summary>
    private void StopMarquee()
    {
        var pointer = _marqueePointer; _marqueePointer = null; _marqueeList = null; _marqueeInitial.Clear();
        _marquee.Visibility = Visibility.Collapsed;
        if (pointer != null) FileArea.ReleasePointerCapture(pointer);
    }
}
