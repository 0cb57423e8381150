/*
 * Declares the main window's shared state and implements two features: opening the selected file
 * in a separate image editor window, and building the licence section of the settings dialog.
 * Opening the editor checks the Pro gate first, then loads the document asynchronously, creates an
 * editor window and keeps it in _editors until that window closes. The editor button stays
 * disabled for the whole load, so repeated clicks cannot start parallel loads. The licence section
 * either hands off to AddClientLicensePanel or builds a static, read-only panel from SettingsText
 * blocks and disabled controls.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ZenneDor.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds every open editor window, so each stays referenced while open. Entries are removed by
    /// each window's own Closed handler.
    /// </summary>
    private readonly List<ImageEditorWindow> _editors = [];
    private CancellationTokenSource? _mediaExtractionCts;
    private FolderColorPickerWindow? _folderColorPickerWindow;
    private CancellationTokenSource? _previewCts;

    private readonly MainViewModel _vm;
    private FileItemViewModel? _selected;
    private readonly CancellationTokenSource _activationCts = new();
    private string _typedPrefix = "";
    private DateTime _lastTyped;
    private FileSystemWatcher? _folderWatcher;
    private DispatcherQueueTimer? _folderPoll;
    private DispatcherQueueTimer? _folderTimer;
    private bool _viewActualSize;
    private readonly WindowMouseInput _mouseInput;
    private Pointer? _dragPointer;
    private WindowMouseInput.Point _dragStart;
    private PointInt32 _windowStart;
    private Pointer? _panPointer;
    private bool _panWithLeft;
    private Point _panStart, _panOffset;
    private bool _headerCursor;
    private PrintSize _printSize;
    private bool _transformingImage;
    private bool _printMode;
    private Action? _cancelInlineRename;
    private bool _inlineRenameSaving;
    private readonly ObservableCollection<DuplicateGroup> _duplicateGroups = [];

    private readonly ObservableCollection<FileItemViewModel> _orderedItems = [];
    private bool _sortDescending;
    private bool _viewRefreshPending;

    private Pointer? _marqueePointer;
    private Point _marqueeStart;
    private ListViewBase? _marqueeList;
    private bool _updatingMarqueeSelection;
    private readonly HashSet<object> _marqueeInitial = [];
    private WebView2? _modelWebView;
    private Task? _modelInitialization;
    private TaskCompletionSource? _modelReady;
    private int _modelRequest;
    private string? _modelHost;
    private string? _modelDirectory;
    /// <summary>
    /// The reserved .invalid top-level domain never resolves, so this origin cannot collide with a
    /// real site.
    /// </summary>
    private const string ViewerOrigin = "https://fm-viewer.invalid/";

    private const double PreviewRailWidth = 28;
    private bool _previewHidden;
    private double? _revealedAtWidth;
    private bool _previewCollapsedByUser;
    private ComboBoxItem? _customSizeItem;
    private ScrollViewer? _renamePanelScroll;
    private bool _settingsOpen;
    private ContentDialog? _settingsDialog;
    private Task? _settingsDialogClosed;
    private ScrollViewer? _settingsScroll;
    private ListView? _settingsNavigation;
    private ShellDropSession? _shellDrop;
    private bool _shellDropping;
    private string? _lastShellDiagnostic;
    private bool _shellTargetIsApplication;
    private string? _revealFilePath;
    private bool _restoringTab;

    private bool _operationInProgress;
    private Border? _operationBadge;
    private DispatcherQueueTimer? _operationTimer;
    private DateTime _operationUntil;

    private bool _deleteInProgress;
    private bool _readingClipboard;
    private bool _updateBusy;
    private readonly CancellationTokenSource _updateLifetime = new();
    private readonly Dictionary<(FolderTab Tab, string FolderPath, string Key), ViewPosition> _viewPositions = [];
    private (FolderTab Tab, string FolderPath, string Key) _displayedView;
    private bool _viewReloading;
    private bool _revealedDuringReload;
    private int _positionGeneration;
    private ViewPosition _folderViewPosition;
    private string? _returnFolderPath;
    private string[]? _workDirectoryDropPaths;
    private ListViewItem? _workPointerSource;
    private ListViewItem? _workDropTarget;
    private Point _workPointerStart;
    private Microsoft.UI.Xaml.Controls.Image? _workDragGhost;
    private bool _workDropBelow;

    private readonly List<FolderTab> _tabs = [];
    private FrameworkElement? _activeTabElement;
    private int _wheelTraceCount;
    private bool _syncingSidebarSelection;
    private bool _pathNavigationInProgress;
    private bool _changingFolderColor;
    private readonly List<ReferenceWindow> _referenceWindows = [];

    /// <summary>
    /// The attribute value is passed by reference as a uint, so callers must pass 4, the size of a
    /// uint. The return value is an HRESULT, not a bool.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, uint attribute, ref uint value, uint size);

    private async void OnOpenImageEditor(object sender, RoutedEventArgs e)
    {
        // The licence gate runs before the selection check. A user without Pro therefore gets the
        // message even when nothing is selected.
        if (!_services.CanUsePro("image_editor"))
        {
            ShowOperationFeedback("Редактор доступен в Pro и Pro Trial. Проверьте лицензию в настройках.", false);
            return;
        }
        // Returns silently when nothing is selected or the selection is a folder. Only file
        // entries reach the editor.
        if (_selected?.Entry is not { IsFolder: false } entry) return;
        // Disabled before the first await and re-enabled in finally. The button is restored
        // whether the load succeeds, throws, or the window fails to open.
        EditorButton.IsEnabled = false;
        try
        {
            var path = entry.FullName;
            // Passing default as the token means the load cannot be cancelled. A slow file keeps
            // the button disabled until the load finishes.
            var document = await ImageEditorDocument.OpenAsync(path, ImageConverter.JpegXrDecoder, default);
            var editor = new ImageEditorWindow(path, document);
            // The window is tracked before Activate, so it is already in the list when it first
            // appears.
            _editors.Add(editor);
            // The lambda captures this specific editor, so closing one window removes only its own
            // entry.
            editor.Closed += (_, _) => _editors.Remove(editor);
            editor.Activate();
        }
        catch (Exception error)
        {
            // The full exception text goes to the log, while the user sees only a generic message.
            App.Log("image editor: " + error);
            ShowOperationFeedback("Не удалось открыть изображение в редакторе", false);
        }
        finally
        {
            EditorButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the wrapped 13-point text used throughout settings. With dim set to true the brush
    /// comes from ZennedorAccentBrush; otherwise it comes from ZennedorAccentLightBrush.
    /// </summary>
    private static TextBlock SettingsText(string text, bool dim = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Foreground = (Brush)Application.Current.Resources[dim ? "ZennedorAccentBrush" : "ZennedorAccentLightBrush"],
    };

    /// <summary>
    /// Appends children to the given panel in display order, so the order of the Add calls is the
    /// on-screen order.
    /// </summary>
    private void AddLicensePanel(StackPanel body)
    {
        // When LicensingRequested is true, AddClientLicensePanel builds the whole section and none
        // of the static controls below are added.
        if (_services.LicensingRequested)
        {
            AddClientLicensePanel(body);
        }
        else
        {
            var title = SettingsText("Лицензия FileTouch");
            // Replaces the accent brush set by SettingsText, so the heading uses the normal text
            // colour while the notes below stay in accent colours.
            title.Foreground = (Brush)Application.Current.Resources["ZennedorTextBrush"];
            body.Children.Add(title);
            body.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources["ZennedorCard"],
                Padding = new Thickness(14),
                Child = SettingsText("Функции этой бета-версии доступны. Управление лицензией пока не подключено.", true),
            });
            body.Children.Add(SettingsText("В Pro Trial доступны все функции. После окончания Trial в Free недоступны редактор изображений и Extract Media. Одна Pro-лицензия — на два компьютера.", true));
            body.Children.Add(SettingsText("Лицензионный ключ"));
            // The key box is disabled and nothing reads its Password property here, so it only
            // shows the placeholder.
            body.Children.Add(new PasswordBox
            {
                IsEnabled = false,
                PlaceholderText = "Активация пока недоступна",
            });
            // Creates one disabled button per label, in array order. No Click handler is attached,
            // so they cannot trigger any action from this panel.
            foreach (var label in new[] { "Активировать", "Начать Pro Trial", "Повторить проверку", "Деактивировать это устройство" })
            {
                body.Children.Add(new Button
                {
                    Content = label,
                    IsEnabled = false,
                });
            }
            body.Children.Add(SettingsText("Отключение Pro на этом компьютере освобождает место только после подтверждения сервером.", true));
        }
    }
}
