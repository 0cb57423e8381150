/*
 * Builds the main window's controls in code: each named control is created and kept in a field,
 * its events go to handler methods of this class, and Root becomes the window content. Several
 * controls share one handler, which receives whichever control raised the event as its sender. The
 * fields stay null until InitializeComponent runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    CursorGrid Root;
    ColumnDefinition SidebarColumn;
    ColumnDefinition PreviewColumn;
    PreviewGridSplitter PreviewDivider;
    Grid PreviewPane;
    Grid TitleDragRegion;
    Grid CollapsedPreviewRail;
    Button RailMaximize;
    Grid PreviewRegion;
    /// <summary>
    /// Pointer release, capture loss and cancel all go to OnPreviewReleased, so a press on this
    /// canvas ends however the pointer stops.
    /// </summary>
    CursorCanvas PreviewScroll;
    Grid ModelViewport;
    StackPanel PptxStrip;
    Grid PreviewMenu;
    PreviewActionsPanel PreviewIconCommands;
    PreviewActionsPanel PreviewCommands;
    Button PreviewOpenButton;
    Button ReferenceButton;
    Button PrintSizeButton;
    Button OpenPs;
    Button OpenAi;
    Button OpenPpt;
    Button ConvertButton;
    Button ExtractMediaButton;
    Button FitButton;
    Button EditorButton;
    Button TransformButton;
    /// <summary>
    /// TransformButton and the rotate, mirror and flip buttons all use OnQuickImageTransform.
    /// </summary>
    Button RotateRightButton;
    Button MirrorButton;
    Button FlipButton;
    TextBlock ModelStatus;
    RectangleGeometry PreviewClip;
    Image PreviewImage;
    Border PrintWidthBadge;
    Border PrintHeightBadge;
    TextBlock PrintHeightLabel;
    TextBlock PrintWidthLabel;
    CompositeTransform PreviewTransform;
    TextBlock PreviewPixels;
    TextBlock PreviewTitle;
    Button FavButton;
    Microsoft.UI.Xaml.Shapes.Path FavoriteStar;
    Grid TabRail;
    Border SimilarityBanner;
    Grid FileArea;
    /// <summary>
    /// FileGrid and FileList get the same double-tap, right-tap and selection handlers, so grid and
    /// list views react alike.
    /// </summary>
    GridView FileGrid;
    ScrollViewer TableScroll;
    Grid ListHeader;
    ListView FileList;
    /// <summary>
    /// Five sort header buttons share OnSortHeaderClick, and five column thumbs share OnColumnDrag.
    /// </summary>
    FontIcon ModifiedSortDirection;
    FontIcon CreatedSortDirection;
    FontIcon SizeSortDirection;
    FontIcon TypeSortDirection;
    FontIcon NameSortDirection;
    TextBlock SimilarityHeading;
    TextBlock SimilarityProgressText;
    TextBlock SimilarityScopeText;
    TextBlock SimilarityWaitHint;
    ProgressBar SimilarityProgressBar;
    ScrollViewer TabScroller;
    Border TabLineLeft;
    Border TabLineRight;
    Grid TabStrip;
    Button AddTabButton;
    Button FolderSizeToggle;
    Button PreviewToggle;
    Button FolderPreviewToggle;
    Button SystemFilesToggle;
    FontIcon SystemFilesIcon;
    Image FolderPreviewIcon;
    Image PreviewToggleIcon;
    Image FolderSizeIcon;
    TextBox FilePathBox;
    Button PathGoButton;
    ComboBox InspectionBox;
    ComboBox ViewModeBox;
    ComboBox LargeFilesBox;
    ComboBoxItem SimilarityFilterItem;
    AutoSuggestBox SearchBox;
    /// <summary>
    /// The similarity banner's clear button also uses OnClearSearch.
    /// </summary>
    Button ClearSearchButton;
    Button NavBack;
    Button NavForward;
    Button NavUp;
    Image LogoImage;
    ListView SidebarList;
    TextBlock StatusText;
    ListViewItem NavFavorites;
    ListViewItem NavRecent;
    TextBlock WorkLocationsHeading;
    ListViewItem NavAddLocation;

    /// <summary>
    /// Content is set to Root only after every control exists and is wired.
    /// </summary>
    void InitializeComponent()
    {
        Root = new CursorGrid();
        SidebarColumn = new ColumnDefinition();
        PreviewColumn = new ColumnDefinition();
        PreviewDivider = new PreviewGridSplitter();
        PreviewPane = new Grid();
        TitleDragRegion = new Grid();
        CollapsedPreviewRail = new Grid();

        var revealPreviewButton = new Button();
        revealPreviewButton.Click += OnRevealPreview;
        var railCloseButton = new Button();
        railCloseButton.Click += OnRailClose;
        RailMaximize = new Button();
        RailMaximize.Click += OnRailMaximize;
        var railMinimizeButton = new Button();
        railMinimizeButton.Click += OnRailMinimize;

        PreviewRegion = new Grid();
        PreviewScroll = new CursorCanvas();
        PreviewScroll.SizeChanged += OnPreviewScrollSizeChanged;
        PreviewScroll.PointerPressed += OnPreviewPressed;
        PreviewScroll.PointerMoved += OnPreviewMoved;
        PreviewScroll.PointerReleased += OnPreviewReleased;
        PreviewScroll.PointerCaptureLost += OnPreviewReleased;
        PreviewScroll.PointerCanceled += OnPreviewReleased;
        ModelViewport = new Grid();
        PptxStrip = new StackPanel();
        PptxStrip.SizeChanged += OnPreviewScrollSizeChanged;
        PreviewMenu = new Grid();
        PreviewMenu.SizeChanged += OnPreviewScrollSizeChanged;
        PreviewIconCommands = new PreviewActionsPanel();
        PreviewCommands = new PreviewActionsPanel();

        PreviewOpenButton = new Button();
        PreviewOpenButton.Click += OnPreviewOpenMenu;
        ReferenceButton = new Button();
        ReferenceButton.Click += OnOpenReference;
        PrintSizeButton = new Button();
        PrintSizeButton.Click += OnPrintSize;
        OpenPs = new Button();
        OpenPs.Click += OnOpenPs;
        OpenAi = new Button();
        OpenAi.Click += OnOpenAi;
        OpenPpt = new Button();
        OpenPpt.Click += OnOpenPpt;
        ConvertButton = new Button();
        ConvertButton.Click += OnConvert;
        ExtractMediaButton = new Button();
        ExtractMediaButton.Click += OnExtractMedia;

        var firstPrintResolutionItem = new MenuFlyoutItem();
        firstPrintResolutionItem.Click += OnPrintResolution;
        var secondPrintResolutionItem = new MenuFlyoutItem();
        secondPrintResolutionItem.Click += OnPrintResolution;
        var thirdPrintResolutionItem = new MenuFlyoutItem();
        thirdPrintResolutionItem.Click += OnPrintResolution;

        FitButton = new Button();
        FitButton.Click += OnFit;
        EditorButton = new Button();
        EditorButton.Click += OnOpenImageEditor;
        TransformButton = new Button();
        TransformButton.Click += OnQuickImageTransform;
        RotateRightButton = new Button();
        RotateRightButton.Click += OnQuickImageTransform;
        MirrorButton = new Button();
        MirrorButton.Click += OnQuickImageTransform;
        FlipButton = new Button();
        FlipButton.Click += OnQuickImageTransform;

        ModelStatus = new TextBlock();
        PreviewClip = new RectangleGeometry();
        PreviewImage = new Image();
        PreviewImage.ImageOpened += OnPreviewImageOpened;
        PrintWidthBadge = new Border();
        PrintHeightBadge = new Border();
        PrintHeightLabel = new TextBlock();
        PrintWidthLabel = new TextBlock();
        PreviewTransform = new CompositeTransform();
        PreviewPixels = new TextBlock();
        PreviewTitle = new TextBlock();
        FavButton = new Button();
        FavButton.Click += OnToggleFavorite;
        FavoriteStar = new Microsoft.UI.Xaml.Shapes.Path();

        var sidebarResizeThumb = new Thumb();
        sidebarResizeThumb.DragDelta += OnSidebarResize;

        TabRail = new Grid();
        TabRail.SizeChanged += OnTabRailSizeChanged;
        SimilarityBanner = new Border();
        FileArea = new Grid();

        FileGrid = new GridView();
        FileGrid.DoubleTapped += OnGridDoubleTapped;
        FileGrid.RightTapped += OnFileRightTapped;
        FileGrid.SelectionChanged += OnSelectionChanged;
        FileGrid.ContainerContentChanging += FileGrid_ContainerContentChanging;
        TableScroll = new ScrollViewer();
        TableScroll.SizeChanged += OnColumnHeaderSizeChanged;
        ListHeader = new Grid();
        FileList = new ListView();
        FileList.DoubleTapped += OnGridDoubleTapped;
        FileList.RightTapped += OnFileRightTapped;
        FileList.SelectionChanged += OnSelectionChanged;
        FileList.ContainerContentChanging += MainList_ContainerContentChanging;

        var firstSortHeaderButton = new Button();
        firstSortHeaderButton.Click += OnSortHeaderClick;
        var secondSortHeaderButton = new Button();
        secondSortHeaderButton.Click += OnSortHeaderClick;
        var thirdSortHeaderButton = new Button();
        thirdSortHeaderButton.Click += OnSortHeaderClick;
        var fourthSortHeaderButton = new Button();
        fourthSortHeaderButton.Click += OnSortHeaderClick;
        var fifthSortHeaderButton = new Button();
        fifthSortHeaderButton.Click += OnSortHeaderClick;

        var firstColumnThumb = new Thumb();
        firstColumnThumb.DragDelta += OnColumnDrag;
        var secondColumnThumb = new Thumb();
        secondColumnThumb.DragDelta += OnColumnDrag;
        var thirdColumnThumb = new Thumb();
        thirdColumnThumb.DragDelta += OnColumnDrag;
        var fourthColumnThumb = new Thumb();
        fourthColumnThumb.DragDelta += OnColumnDrag;
        ModifiedSortDirection = new FontIcon();
        var fifthColumnThumb = new Thumb();
        fifthColumnThumb.DragDelta += OnColumnDrag;
        CreatedSortDirection = new FontIcon();
        SizeSortDirection = new FontIcon();
        TypeSortDirection = new FontIcon();
        NameSortDirection = new FontIcon();

        var bannerClearSearchButton = new Button();
        bannerClearSearchButton.Click += OnClearSearch;
        SimilarityHeading = new TextBlock();
        SimilarityProgressText = new TextBlock();
        SimilarityScopeText = new TextBlock();
        SimilarityWaitHint = new TextBlock();
        SimilarityProgressBar = new ProgressBar();

        TabScroller = new ScrollViewer();
        TabScroller.ViewChanged += OnTabScrollChanged;
        TabLineLeft = new Border();
        TabLineRight = new Border();
        TabStrip = new Grid();
        AddTabButton = new Button();
        AddTabButton.Click += OnAddTab;

        FolderSizeToggle = new Button();
        FolderSizeToggle.Click += OnToggleFolderSizes;
        PreviewToggle = new Button();
        PreviewToggle.Click += OnTogglePreview;
        FolderPreviewToggle = new Button();
        FolderPreviewToggle.Click += OnToggleFolderPreview;
        SystemFilesToggle = new Button();
        SystemFilesToggle.Click += OnToggleSystemFiles;
        SystemFilesIcon = new FontIcon();
        FolderPreviewIcon = new Image();
        PreviewToggleIcon = new Image();
        FolderSizeIcon = new Image();

        FilePathBox = new TextBox();
        FilePathBox.Loaded += OnInputLoaded;
        FilePathBox.KeyDown += OnPathKeyDown;
        FilePathBox.TextChanged += OnPathTextChanged;
        PathGoButton = new Button();
        PathGoButton.Click += OnGoToPath;
        InspectionBox = new ComboBox();
        InspectionBox.SelectionChanged += OnInspectionChanged;
        ViewModeBox = new ComboBox();
        ViewModeBox.SelectionChanged += OnViewModeChanged;
        LargeFilesBox = new ComboBox();
        LargeFilesBox.SelectionChanged += OnLargeFilesChanged;
        var settingsButton = new Button();
        settingsButton.Click += OnSettings;
        SimilarityFilterItem = new ComboBoxItem();

        SearchBox = new AutoSuggestBox();
        SearchBox.Loaded += OnInputLoaded;
        SearchBox.TextChanged += OnSearchChanged;
        SearchBox.GotFocus += OnSearchFocus;
        SearchBox.LostFocus += OnSearchLostFocus;
        SearchBox.QuerySubmitted += OnSearchSubmitted;
        ClearSearchButton = new Button();
        ClearSearchButton.Click += OnClearSearch;

        NavBack = new Button();
        NavBack.Click += OnNavBack;
        NavForward = new Button();
        NavForward.Click += OnNavForward;
        NavUp = new Button();
        NavUp.Click += OnUp;
        var reloadButton = new Button();
        reloadButton.Click += OnReload;

        LogoImage = new Image();
        SidebarList = new ListView();
        SidebarList.SelectionChanged += OnSidebarNavigate;
        SidebarList.RightTapped += OnSidebarRightTapped;
        StatusText = new TextBlock();
        NavFavorites = new ListViewItem();
        NavRecent = new ListViewItem();
        WorkLocationsHeading = new TextBlock();
        NavAddLocation = new ListViewItem();

        Content = Root;
    }
}
