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
    /// <summary>
    /// Holds four columns in order: sidebar, file area, a fixed 6-pixel divider column, and the
    /// preview column.
    /// </summary>
    CursorGrid Root;
    /// <summary>
    /// Starts 240 wide and cannot shrink below 170.
    /// </summary>
    ColumnDefinition SidebarColumn;
    /// <summary>
    /// Its starting width comes from _savedPreviewWidth rather than a fixed number.
    /// </summary>
    ColumnDefinition PreviewColumn;
    /// <summary>
    /// Sits in the 6-wide third column, between the file area and PreviewColumn.
    /// </summary>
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
    /// <summary>
    /// Its size changes, and PreviewMenu's, go to the same OnPreviewScrollSizeChanged as
    /// PreviewScroll.
    /// </summary>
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
    /// <summary>
    /// Has two columns: the tab scroller takes the rest and AddTabButton sits on the right.
    /// </summary>
    Grid TabRail;
    Border SimilarityBanner;
    /// <summary>
    /// The transparent brush, rather than none, lets empty space in the area take pointer input;
    /// FileGrid and TableScroll overlap in its one cell.
    /// </summary>
    Grid FileArea;
    /// <summary>
    /// FileGrid and FileList get the same double-tap, right-tap and selection handlers, so grid and
    /// list views react alike.
    /// </summary>
    GridView FileGrid;
    ScrollViewer TableScroll;
    /// <summary>
    /// Has six columns, and the second one ("Метка") has no sort button; the five thumbs sit on the
    /// right edges of columns 0 to 4, and each thumb's Tag is its index as a string.
    /// </summary>
    Grid ListHeader;
    ListView FileList;
    /// <summary>
    /// Five sort header buttons share OnSortHeaderClick, and five column thumbs share OnColumnDrag.
    /// </summary>
    FontIcon ModifiedSortDirection;
    /// <summary>
    /// Each direction icon starts collapsed at font size 10, beside its header text inside the sort
    /// button.
    /// </summary>
    FontIcon CreatedSortDirection;
    FontIcon SizeSortDirection;
    FontIcon TypeSortDirection;
    FontIcon NameSortDirection;
    TextBlock SimilarityHeading;
    TextBlock SimilarityProgressText;
    TextBlock SimilarityScopeText;
    TextBlock SimilarityWaitHint;
    ProgressBar SimilarityProgressBar;
    /// <summary>
    /// Scrolls only horizontally, with the scroll bar hidden.
    /// </summary>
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
    /// <summary>
    /// Starts collapsed and shares FilePathBox's cell, aligned to its right end.
    /// </summary>
    Button PathGoButton;
    ComboBox InspectionBox;
    ComboBox ViewModeBox;
    /// <summary>
    /// Tags hold byte thresholds as strings, for example 100 MB = 100 × 1,048,576 = 104857600;
    /// "custom" is the one tag that is not a number.
    /// </summary>
    ComboBox LargeFilesBox;
    /// <summary>
    /// Starts disabled, with the tag "similar".
    /// </summary>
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

        // Раскладка окна: боковая панель, колонка файлов, разделитель (6) и колонка просмотра.
        // Четвёртая колонка — та, что двигает PreviewDivider и ширину которой держит
        // UpdateResponsiveLayout.
        SidebarColumn.Width = new GridLength(240);
        SidebarColumn.MinWidth = 170;
        PreviewColumn.Width = new GridLength(_savedPreviewWidth);
        Root.Background = Brush("ZennedorBgBrush");
        Root.ColumnDefinitions.Add(SidebarColumn);
        Root.ColumnDefinitions.Add(new ColumnDefinition());
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        Root.ColumnDefinitions.Add(PreviewColumn);

        LayOutSidebar(sidebarResizeThumb);

        // Панель инструментов: переходы, путь и поиск, ниже — фильтры и переключатели отображения.
        SetGlyph(NavBack, "\uE72B", "Назад");
        SetGlyph(NavForward, "\uE72A", "Вперёд");
        SetGlyph(NavUp, "\uE74A", "На уровень вверх");
        SetGlyph(reloadButton, "\uE72C", "Обновить");
        SetGlyph(PathGoButton, "\uE751", "Перейти");
        SetGlyph(ClearSearchButton, "\uE711", "Сбросить поиск");
        SetGlyph(settingsButton, "\uE713", "Настройки");
        SetGlyph(AddTabButton, "\uE710", "Новая вкладка");
        PathGoButton.Visibility = ClearSearchButton.Visibility = Visibility.Collapsed;
        FilePathBox.PlaceholderText = "Путь к папке";
        SearchBox.PlaceholderText = "Поиск";
        SearchBox.Width = 280;
        SearchBox.QueryIcon = new SymbolIcon(Symbol.Find);
        SystemFilesIcon.Glyph = "\uE7B3";
        SystemFilesToggle.Content = SystemFilesIcon;
        FolderSizeToggle.Content = FolderSizeIcon;
        PreviewToggle.Content = PreviewToggleIcon;
        FolderPreviewToggle.Content = FolderPreviewIcon;
        foreach (var (toggle, icon) in new (Button, Image)[] { (FolderSizeToggle, FolderSizeIcon), (PreviewToggle, PreviewToggleIcon), (FolderPreviewToggle, FolderPreviewIcon) })
        {
            icon.Width = icon.Height = 20;
            toggle.Style = (Style)Application.Current.Resources["ZennedorIconButton"];
        }
        SystemFilesToggle.Style = (Style)Application.Current.Resources["ZennedorIconButton"];
        InspectionBox.PlaceholderText = "Проверка";
        InspectionBox.Items.Add(new ComboBoxItem { Tag = "all", Content = "Без проверки" });
        InspectionBox.Items.Add(new ComboBoxItem { Tag = "duplicates", Content = "Дубликаты" });
        SimilarityFilterItem.Tag = "similar";
        SimilarityFilterItem.Content = "Похожие изображения";
        SimilarityFilterItem.IsEnabled = false;
        InspectionBox.Items.Add(SimilarityFilterItem);
        foreach (var (tool, text) in new[] { ("longNames", "Длинные имена"), ("longPaths", "Длинные пути"), ("cyrillic", "Кириллица в именах"), ("empty", "Пустые файлы"), ("noExtension", "Без расширения") })
            InspectionBox.Items.Add(new ComboBoxItem { Tag = tool, Content = text });
        foreach (var (bytes, text) in new[] { ("0", "Любой размер"), ("104857600", "> 100 МБ"), ("524288000", "> 500 МБ"), ("1073741824", "> 1 ГБ"), ("custom", "Свой размер…") })
            LargeFilesBox.Items.Add(new ComboBoxItem { Tag = bytes, Content = text });
        LargeFilesBox.SelectedIndex = 0;
        foreach (var (mode, text) in new[] { ("List", "Список"), ("CompactGrid", "Компактная сетка"), ("LargeThumbs", "Крупные миниатюры"), ("ExtraLargeThumbs", "Очень крупные миниатюры") })
            ViewModeBox.Items.Add(new ComboBoxItem { Tag = mode, Content = text });
        ViewModeBox.SelectedIndex = 2;

        var pathRow = new Grid { ColumnSpacing = 6 };
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition());
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var navigation = Row(NavBack, NavForward, NavUp, reloadButton);
        var pathBox = new Grid();
        pathBox.Children.Add(FilePathBox);
        PathGoButton.HorizontalAlignment = HorizontalAlignment.Right;
        pathBox.Children.Add(PathGoButton);
        var searchBox = new Grid();
        searchBox.Children.Add(SearchBox);
        ClearSearchButton.HorizontalAlignment = HorizontalAlignment.Right;
        ClearSearchButton.Margin = new Thickness(0, 0, 36, 0);
        searchBox.Children.Add(ClearSearchButton);
        Grid.SetColumn(pathBox, 1);
        Grid.SetColumn(searchBox, 2);
        pathRow.Children.Add(navigation);
        pathRow.Children.Add(pathBox);
        pathRow.Children.Add(searchBox);
        var filterRow = Row(InspectionBox, LargeFilesBox, ViewModeBox, SystemFilesToggle, FolderSizeToggle, PreviewToggle, FolderPreviewToggle, settingsButton);
        var toolbar = new StackPanel { Spacing = 6, Margin = new Thickness(12, 8, 12, 6) };
        toolbar.Children.Add(pathRow);
        toolbar.Children.Add(filterRow);

        // Вкладки: полоса прокручивается, линия под ней разорвана под активной вкладкой.
        TabStrip.Height = 40;
        TabStrip.HorizontalAlignment = HorizontalAlignment.Left;
        TabScroller.Content = TabStrip;
        TabScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        TabScroller.HorizontalScrollMode = ScrollMode.Enabled;
        TabScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        TabScroller.VerticalScrollMode = ScrollMode.Disabled;
        TabLineLeft.Height = TabLineRight.Height = 1;
        TabLineLeft.VerticalAlignment = TabLineRight.VerticalAlignment = VerticalAlignment.Bottom;
        TabLineLeft.HorizontalAlignment = HorizontalAlignment.Left;
        TabLineRight.HorizontalAlignment = HorizontalAlignment.Right;
        TabRail.Margin = new Thickness(12, 0, 12, 0);
        TabRail.ColumnDefinitions.Add(new ColumnDefinition());
        TabRail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(AddTabButton, 1);
        Grid.SetColumnSpan(TabLineLeft, 2);
        Grid.SetColumnSpan(TabLineRight, 2);
        TabRail.Children.Add(TabScroller);
        TabRail.Children.Add(AddTabButton);
        TabRail.Children.Add(TabLineLeft);
        TabRail.Children.Add(TabLineRight);

        LayOutSimilarityBanner(bannerClearSearchButton);

        // Файлы: сетка плиток и таблица (заголовок с сортировкой и изменяемыми колонками, строки).
        foreach (var view in new ListViewBase[] { FileGrid, FileList })
        {
            view.SelectionMode = ListViewSelectionMode.Extended;
            view.GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupHeaderTemplate() });
        }
        FileGrid.Padding = new Thickness(12, 6, 12, 6);
        var headerCells = new (Button? Sort, string Text, FontIcon? Direction)[]
        {
            (firstSortHeaderButton, "Имя", NameSortDirection), (null, "Метка", null), (secondSortHeaderButton, "Тип", TypeSortDirection),
            (thirdSortHeaderButton, "Размер", SizeSortDirection), (fourthSortHeaderButton, "Изменён", ModifiedSortDirection), (fifthSortHeaderButton, "Создан", CreatedSortDirection),
        };
        var sortFields = new[] { "name", null, "type", "size", "date", "created" };
        var columnThumbs = new[] { firstColumnThumb, secondColumnThumb, thirdColumnThumb, fourthColumnThumb, fifthColumnThumb };
        ListHeader.Padding = new Thickness(12, 0, 0, 0);
        for (int i = 0; i < headerCells.Length; i++)
        {
            ListHeader.ColumnDefinitions.Add(new ColumnDefinition());
            var text = new TextBlock { Text = headerCells[i].Text, Foreground = Brush("ZennedorTextDimBrush"), VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement cell = text;
            if (headerCells[i].Sort is { } sort)
            {
                headerCells[i].Direction!.FontSize = 10;
                headerCells[i].Direction!.Visibility = Visibility.Collapsed;
                sort.Tag = sortFields[i];
                sort.Content = Row(text, headerCells[i].Direction!);
                sort.Style = (Style)Application.Current.Resources["ZennedorTextButton"];
                cell = sort;
            }
            Grid.SetColumn(cell, i);
            ListHeader.Children.Add(cell);
            if (i < columnThumbs.Length)
            {
                columnThumbs[i].Tag = i.ToString();
                columnThumbs[i].Width = 6;
                columnThumbs[i].Opacity = 0;
                columnThumbs[i].HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(columnThumbs[i], i);
                ListHeader.Children.Add(columnThumbs[i]);
            }
        }
        var table = new Grid();
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        table.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(FileList, 1);
        table.Children.Add(ListHeader);
        table.Children.Add(FileList);
        TableScroll.Content = table;
        TableScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        TableScroll.HorizontalScrollMode = ScrollMode.Enabled;
        TableScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        TableScroll.VerticalScrollMode = ScrollMode.Disabled;
        TableScroll.Visibility = ListHeader.Visibility = FileList.Visibility = Visibility.Collapsed;
        ColumnWidths.PropertyChanged += (_, _) => ApplyGridLengths(table);
        ApplyGridLengths(table);
        FileArea.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        FileArea.Children.Add(FileGrid);
        FileArea.Children.Add(TableScroll);

        StatusText.Margin = new Thickness(16, 4, 16, 8);
        StatusText.Foreground = Brush("ZennedorTextDimBrush");
        var files = new Grid();
        foreach (var (element, height) in new (FrameworkElement, GridLength)[] { (toolbar, GridLength.Auto), (TabRail, GridLength.Auto), (SimilarityBanner, GridLength.Auto), (FileArea, new GridLength(1, GridUnitType.Star)), (StatusText, GridLength.Auto) })
        {
            Grid.SetRow(element, files.RowDefinitions.Count);
            files.RowDefinitions.Add(new RowDefinition { Height = height });
            files.Children.Add(element);
        }
        Grid.SetColumn(files, 1);
        Root.Children.Add(files);
        Grid.SetColumn(PreviewDivider, 2);
        Root.Children.Add(PreviewDivider);

        LayOutPreviewPane(railCloseButton, railMinimizeButton, revealPreviewButton);

        Content = Root;
    }
}
