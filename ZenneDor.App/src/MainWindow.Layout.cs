/*
 * Lays out the main window's controls in code: the sidebar, the similar-images banner and the
 * preview pane with its collapsed rail, arranged in Root by InitializeComponent, and the small
 * helpers the layout shares.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    // Боковая панель: логотип, избранное, последние проекты и рабочие места.
    void LayOutSidebar(Thumb sidebarResizeThumb)
    {
        // The sidebar grid has an Auto row sized to the logo and a star row that takes the
        // remaining height; the logo stays in row 0 by default, and the list is moved into row 1
        // below.
        var sidebar = new Grid { Background = Brush("ZennedorSurfaceBrush") };
        sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebar.RowDefinitions.Add(new RowDefinition());
        LogoImage.Height = 32;
        LogoImage.Margin = new Thickness(16, 12, 16, 12);
        LogoImage.HorizontalAlignment = HorizontalAlignment.Left;
        NavFavorites.Tag = "favorites";
        NavFavorites.Content = "Избранное";
        NavRecent.Tag = "recent";
        NavRecent.Content = "Последние проекты";
        WorkLocationsHeading.Text = "Рабочие места";
        WorkLocationsHeading.Foreground = Brush("ZennedorMuted");
        NavAddLocation.Tag = "add";
        NavAddLocation.Content = "+ Добавить рабочее место";
        SidebarList.SelectionMode = ListViewSelectionMode.Single;
        SidebarList.Items.Add(NavFavorites);
        SidebarList.Items.Add(NavRecent);
        // The heading is wrapped in a ListViewItem that ignores pointer input and is skipped by
        // Tab, so it shows as a label between the fixed entries and "add" and cannot be selected
        // by clicking; its top margin separates it from "Последние проекты".
        SidebarList.Items.Add(new ListViewItem { Content = WorkLocationsHeading, IsHitTestVisible = false, IsTabStop = false, Margin = new Thickness(0, 12, 0, 0) });
        SidebarList.Items.Add(NavAddLocation);
        Grid.SetRow(SidebarList, 1);
        // At 4 pixels wide and fully transparent, the resize thumb cannot be seen, but it still
        // sits on the sidebar's right edge; Opacity 0 does not remove an element from hit testing
        // the way Collapsed would.
        sidebarResizeThumb.Width = 4;
        sidebarResizeThumb.Opacity = 0;
        sidebarResizeThumb.HorizontalAlignment = HorizontalAlignment.Right;
        // Spanning both rows lets the thumb cover the full height of the sidebar, beside the logo
        // as well as the list.
        Grid.SetRowSpan(sidebarResizeThumb, 2);
        sidebar.Children.Add(LogoImage);
        sidebar.Children.Add(SidebarList);
        sidebar.Children.Add(sidebarResizeThumb);
        // No column is set, so the sidebar takes Root's column 0.
        Root.Children.Add(sidebar);
    }

    // Плашка поиска похожих изображений.
    void LayOutSimilarityBanner(Button bannerClearSearchButton)
    {
        SimilarityHeading.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        SimilarityWaitHint.Text = "Поиск может занять время на больших папках.";
        // The chained assignment gives both the wait hint and the scope text the same muted brush.
        SimilarityWaitHint.Foreground = SimilarityScopeText.Foreground = Brush("ZennedorMuted");
        var similarityText = new StackPanel { Spacing = 4 };
        // The children stack in this array's order: heading, progress text, scope text, wait hint,
        // then the progress bar at the bottom.
        foreach (var element in new FrameworkElement[] { SimilarityHeading, SimilarityProgressText, SimilarityScopeText, SimilarityWaitHint, SimilarityProgressBar })
            similarityText.Children.Add(element);
        var similarityContent = new Grid { ColumnSpacing = 12 };
        similarityContent.ColumnDefinitions.Add(new ColumnDefinition());
        // The star column gives the text whatever width is left after the Auto column has fitted
        // the reset button.
        similarityContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bannerClearSearchButton.Content = "Сбросить";
        bannerClearSearchButton.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(bannerClearSearchButton, 1);
        similarityContent.Children.Add(similarityText);
        similarityContent.Children.Add(bannerClearSearchButton);
        SimilarityBanner.Child = similarityContent;
        SimilarityBanner.Style = (Style)Application.Current.Resources["ZennedorCard"];
        SimilarityBanner.Padding = new Thickness(12);
        SimilarityBanner.Margin = new Thickness(12, 6, 12, 0);
        // The banner starts collapsed; nothing in this method makes it visible.
        SimilarityBanner.Visibility = Visibility.Collapsed;
    }

    // Просмотр: заголовок с избранным, холст изображения с размерами печати, 3D-сцена,
    // полоса страниц и команды. Над ним — место системных кнопок заголовка окна.
    void LayOutPreviewPane(Button railCloseButton, Button railMinimizeButton, Button revealPreviewButton)
    {
        TitleDragRegion.Height = 32;
        TitleDragRegion.VerticalAlignment = VerticalAlignment.Top;
        // The 32-pixel top margin matches the drag region's height, so the pane starts just below
        // it while both share the same Root cell.
        PreviewPane.Margin = new Thickness(0, 32, 0, 0);
        PreviewPane.Background = Brush("ZennedorSurfaceBrush");
        PreviewTitle.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        PreviewTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        PreviewPixels.Foreground = Brush("ZennedorTextDimBrush");
        // The path's coordinates lie within 0..16, so with a 16 by 16 size and Uniform stretch it
        // draws at about its own scale.
        FavoriteStar.Data = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), "M8,0 L10.4,5.2 L16,5.8 L11.8,9.6 L13,15.2 L8,12.4 L3,15.2 L4.2,9.6 L0,5.8 L5.6,5.2 Z");
        FavoriteStar.Stroke = Brush("ZennedorAccentLightBrush");
        FavoriteStar.StrokeThickness = 1;
        FavoriteStar.Width = FavoriteStar.Height = 16;
        FavoriteStar.Stretch = Stretch.Uniform;
        FavButton.Content = FavoriteStar;
        FavButton.Style = (Style)Application.Current.Resources["ZennedorIconButton"];
        // The favourite button starts hidden, like the banner.
        FavButton.Visibility = Visibility.Collapsed;
        var previewHeader = new Grid { Margin = new Thickness(12, 4, 12, 4), ColumnSpacing = 6 };
        previewHeader.ColumnDefinitions.Add(new ColumnDefinition());
        previewHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // In the header grid the title takes row 0 and column 0, the favourite button takes row 0
        // and the Auto column 1, and the pixel text takes row 1 under the title.
        Grid.SetColumn(FavButton, 1);
        Grid.SetRow(PreviewPixels, 1);
        previewHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewHeader.Children.Add(PreviewTitle);
        previewHeader.Children.Add(FavButton);
        previewHeader.Children.Add(PreviewPixels);

        // As a render transform, PreviewTransform changes how the image is drawn without changing
        // its layout size, and the clip on PreviewScroll keeps a transformed image from painting
        // outside that area.
        PreviewImage.RenderTransform = PreviewTransform;
        PreviewScroll.Clip = PreviewClip;
        PreviewScroll.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        PrintWidthBadge.Child = PrintWidthLabel;
        PrintHeightBadge.Child = PrintHeightLabel;
        // Rotating the height badge by -90 degrees makes its label read along a vertical edge
        // rather than across.
        PrintHeightBadge.RenderTransform = new RotateTransform { Angle = -90 };
        foreach (var badge in new[] { PrintWidthBadge, PrintHeightBadge })
        {
            badge.Style = (Style)Application.Current.Resources["ZennedorCard"];
            badge.Padding = new Thickness(6, 2, 6, 2);
            badge.Visibility = Visibility.Collapsed;
        }
        // Children added later are drawn above earlier ones, so both badges appear over the image.
        PreviewScroll.Children.Add(PreviewImage);
        PreviewScroll.Children.Add(PrintWidthBadge);
        PreviewScroll.Children.Add(PrintHeightBadge);
        ModelStatus.Margin = new Thickness(12);
        ModelStatus.TextWrapping = TextWrapping.Wrap;
        ModelStatus.VerticalAlignment = VerticalAlignment.Bottom;
        // The status text sits inside the model viewport, pinned to its bottom edge with a
        // 12-pixel margin.
        ModelViewport.Children.Add(ModelStatus);
        ModelViewport.Visibility = Visibility.Collapsed;
        PptxStrip.Orientation = Orientation.Horizontal;
        PptxStrip.Spacing = 8;
        PptxStrip.HorizontalAlignment = HorizontalAlignment.Center;
        PptxStrip.VerticalAlignment = VerticalAlignment.Bottom;
        PptxStrip.Margin = new Thickness(0, 0, 0, 8);
        PptxStrip.Visibility = Visibility.Collapsed;
        // The same stacking rule applies here: the slide strip, added last, lies on top of the
        // image area and the model viewport, centred at their bottom edge.
        PreviewRegion.Children.Add(PreviewScroll);
        PreviewRegion.Children.Add(ModelViewport);
        PreviewRegion.Children.Add(PptxStrip);

        // Each of the four transform buttons gets its own tag string; TransformButton, despite its
        // rotate-left tooltip, is collapsed further down.
        TransformButton.Tag = "left";
        RotateRightButton.Tag = "right";
        MirrorButton.Tag = "mirror";
        FlipButton.Tag = "flip";
        // The text buttons are added in this array's order, each caption set as its content.
        foreach (var (button, text) in new[] { (PreviewOpenButton, "Открыть"), (ReferenceButton, "Референс"), (PrintSizeButton, "Размер печати"), (OpenPs, "Photoshop"), (OpenAi, "Illustrator"), (OpenPpt, "PowerPoint"), (ConvertButton, "Конвертировать"), (ExtractMediaButton, "Извлечь медиа") })
        {
            button.Content = text;
            PreviewCommands.Children.Add(button);
        }
        // The Photoshop, Illustrator and PowerPoint buttons start collapsed while the other text
        // buttons stay visible.
        OpenPs.Visibility = OpenAi.Visibility = OpenPpt.Visibility = Visibility.Collapsed;
        foreach (var button in new[] { FitButton, EditorButton, TransformButton, RotateRightButton, MirrorButton, FlipButton })
            PreviewIconCommands.Children.Add(button);
        // Пока ничего не выбрано, команды просмотра недоступны; UpdatePreviewPanel включает их для файла.
        foreach (var button in PreviewCommands.Children.Concat(PreviewIconCommands.Children).OfType<Button>())
            button.IsEnabled = false;
        // With TransformButton collapsed, five of the six icon buttons show in the icon row.
        TransformButton.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(FitButton, "Вписать");
        ToolTipService.SetToolTip(EditorButton, "Редактор изображения");
        ToolTipService.SetToolTip(TransformButton, "Повернуть влево");
        ToolTipService.SetToolTip(RotateRightButton, "Повернуть вправо");
        ToolTipService.SetToolTip(MirrorButton, "Отразить по горизонтали");
        ToolTipService.SetToolTip(FlipButton, "Отразить по вертикали");
        PreviewMenu.Margin = new Thickness(12, 6, 12, 12);
        PreviewMenu.RowSpacing = 6;
        PreviewMenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PreviewMenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(PreviewCommands, 1);
        PreviewMenu.Children.Add(PreviewIconCommands);
        PreviewMenu.Children.Add(PreviewCommands);
        // Each element's row index is RowDefinitions.Count read before its row is added, so on a
        // pane with no rows yet the header gets row 0, the preview region row 1 and the menu row
        // 2. Only the region's star row stretches, while the header and menu keep their natural
        // heights.
        foreach (var (element, height) in new (FrameworkElement, GridLength)[] { (previewHeader, GridLength.Auto), (PreviewRegion, new GridLength(1, GridUnitType.Star)), (PreviewMenu, GridLength.Auto) })
        {
            Grid.SetRow(element, PreviewPane.RowDefinitions.Count);
            PreviewPane.RowDefinitions.Add(new RowDefinition { Height = height });
            PreviewPane.Children.Add(element);
        }

        // Узкая полоса вместо скрытого просмотра: кнопки окна и возврат просмотра.
        SetGlyph(railCloseButton, "\uE8BB", "Закрыть");
        // RailMaximize is a field of the window rather than a parameter, so other code can reach
        // it after layout.
        SetGlyph(RailMaximize, "\uE922", "Развернуть");
        SetGlyph(railMinimizeButton, "\uE921", "Свернуть");
        SetGlyph(revealPreviewButton, "\uE76B", "Показать просмотр");
        var rail = new StackPanel { Spacing = 4 };
        foreach (var button in new[] { railCloseButton, RailMaximize, railMinimizeButton, revealPreviewButton })
        {
            // Every rail button is set to PreviewRailWidth, which keeps the rail one button wide.
            button.Width = PreviewRailWidth;
            rail.Children.Add(button);
        }
        CollapsedPreviewRail.Children.Add(rail);
        // The rail starts collapsed, so the full preview pane is what shows first.
        CollapsedPreviewRail.Visibility = Visibility.Collapsed;
        foreach (var element in new FrameworkElement[] { TitleDragRegion, PreviewPane, CollapsedPreviewRail })
        {
            // All three elements share Root's column 3 and overlap there; the drag region is
            // top-aligned at 32 pixels and the pane is pushed below it by its margin.
            Grid.SetColumn(element, 3);
            Root.Children.Add(element);
        }
    }

    static void SetGlyph(Button button, string glyph, string tip)
    {
        // Glyphs here are 14 points, smaller than the 16 used for menu icons, and only the glyph
        // is replaced, so any earlier content is lost.
        button.Content = new FontIcon { Glyph = glyph, FontSize = 14 };
        button.Style = (Style)Application.Current.Resources["ZennedorIconButton"];
        button.Padding = new Thickness(6);
        ToolTipService.SetToolTip(button, tip);
    }

    static StackPanel Row(params FrameworkElement[] elements)
    {
        // Row places its elements left to right, 6 pixels apart, in argument order; with no
        // arguments it returns an empty panel.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        foreach (var element in elements) row.Children.Add(element);
        return row;
    }

    /// <summary>
    /// Заголовок группы (дубликаты и группировка): Title группы, пустой заголовок скрыт.
    /// </summary>
    static DataTemplate GroupHeaderTemplate() => (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
        + "<TextBlock Text=\"{Binding Title}\" Visibility=\"{Binding HeaderVisibility}\" FontWeight=\"SemiBold\" /></DataTemplate>");

    /// <summary>
    /// The header's six columns take the widths of ColumnWidths in the rows' order, and the table
    /// is as wide as their total, so header and rows line up and scroll together.
    /// </summary>
    void ApplyGridLengths(Grid table)
    {
        var widths = new[] { ColumnWidths.Name, ColumnWidths.Label, ColumnWidths.Format, ColumnWidths.Size, ColumnWidths.Date, ColumnWidths.Created };
        // ListHeader needs at least six column definitions, or indexing past its last column
        // throws; the array order fixes which width lands in which column.
        for (int i = 0; i < widths.Length; i++) ListHeader.ColumnDefinitions[i].Width = widths[i];
        table.Width = ColumnWidths.Total;
    }
}
