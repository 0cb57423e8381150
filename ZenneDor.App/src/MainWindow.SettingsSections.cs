/*
 * Builds each section of the settings dialog from code. CreateSettingsSection empties the shared
 * SettingsBody panel, scrolls back to the top and fills the body by calling the small helpers
 * Section, Space, Help, Toggle and Action. The about section instead replaces the scroll view's
 * content. Settings are read and written as strings through _services.Settings, and each handler
 * saves its change the moment it happens. Handlers that affect thumbnails then call _vm.Reload so
 * the file view picks up the new value.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using Microsoft.UI.Xaml.Data;
using ZenneDor.Preview.Decoding;
using ZenneDor.Metadata;
using ZenneDor.Index;
using ZenneDor.Preview;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Core;
using Windows.System;
using Windows.System.Power;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WinRT.Interop;
using UIElement = Microsoft.UI.Xaml.UIElement;
using NativeImageBrush = Microsoft.UI.Xaml.Media.ImageBrush;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Refills SettingsBody with one section of the settings dialog (the navigation row index) and
    /// returns what the scroll view shows: the body, or the about panel for section 4.
    /// </summary>
    private UIElement CreateSettingsSection(int section)
    {
        // Content is reset to SettingsBody first because section 4 replaces it, and a later visit
        // to any other section must get the body back. Vertical scrolling is switched off only for
        // section 4. ChangeView(null, 0, null, true) jumps to the top without animation, so a new
        // section never opens at the previous section's scroll offset.
        SettingsScroller.Content = SettingsBody; SettingsScroller.VerticalScrollMode = section == 4 ? ScrollMode.Disabled : ScrollMode.Enabled; SettingsScroller.VerticalScrollBarVisibility = section == 4 ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto; SettingsBody.Children.Clear(); SettingsScroller.ChangeView(null, 0, null, true);
        switch (section)
        {
            case 0:
                Section("Отображение файлов и папок");
                // Any stored value other than "0" counts as on, so a missing key shows the box
                // checked. The click handler flips the stored value rather than reading the
                // checkbox: "0" becomes "1", and anything else, including null, becomes "0".
                Toggle("Менять цвет папок в Проводнике Windows", _services.Settings.Get("folders.explorerColors") != "0", () => _services.Settings.Set("folders.explorerColors", _services.Settings.Get("folders.explorerColors") == "0" ? "1" : "0"));
                // This checkbox is built by hand instead of through Toggle because it needs a
                // status line under it and a way to roll back. Its initial state comes from
                // ExplorerIntegration.IsRegistered, not from a stored setting.
                Space(); var explorerToggle = new CheckBox { Content = "«Открыть папку в FileTouch» в Проводнике", IsChecked = ExplorerIntegration.IsRegistered }; var explorerStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("ZennedorAccentBrush"), Text = $"Пункт контекстного меню папки и пустого места внутри папки. В Windows 11: «Показать дополнительные параметры». Это не список «Открыть с помощью» для документов." };
                // After Register, the state is read back. A mismatch is turned into an
                // IOException, so it takes the same catch path as a real failure. That path resets
                // the checkbox to the state actually read and shows the error, so the box never
                // stays showing a state that was not applied.
                explorerToggle.Click += (_, _) => { try { var value = explorerToggle.IsChecked == true; ExplorerIntegration.Register(value); if (ExplorerIntegration.IsRegistered != value) throw new System.IO.IOException("Проводник не сохранил настройку."); explorerStatus.Text = value ? "Пункт подключён. Откройте контекстное меню папки заново; в Windows 11 проверьте «Показать дополнительные параметры»." : "Пункт FileTouch удалён из контекстного меню папок."; } catch (Exception error) { explorerToggle.IsChecked = ExplorerIntegration.IsRegistered; explorerStatus.Text = $"Не удалось изменить настройку: {error.Message}"; } };
                SettingsBody.Children.Add(explorerToggle); SettingsBody.Children.Add(explorerStatus);
                // Both toggles reuse the existing OnToggleFolderSizes and OnTogglePreview
                // handlers, passing this as the sender and fresh RoutedEventArgs.
                Toggle("Показывать размер папок", _vm.ShowFolderSizes, () => OnToggleFolderSizes(this, new RoutedEventArgs()));
                Toggle("Показывать миниатюры файлов", _vm.ShowFilePreviews, () => OnTogglePreview(this, new RoutedEventArgs()));
                Space(); Section("Предпросмотр");
                Space(2);
                // The list position is cast straight to PptxThumbMode and back, so the four items
                // must stay in the enum's order. A missing or unparseable stored mode falls back
                // to Slide2.
                var slideMode = new ComboBox { ItemsSource = new[] { "Auto (второй, если он есть)", "Первый", "Второй", "Заданный" }, SelectedIndex = Enum.TryParse<PptxThumbMode>(_services.Settings.Get("preview.pptx.mode"), out var pptxMode) ? (int)pptxMode : (int)PptxThumbMode.Slide2 };
                // The slide number defaults to 2 when the setting is missing or not an integer. It
                // is editable only while the Custom mode is selected.
                var slideNumber = new NumberBox { Header = "Номер слайда", Minimum = 1, Maximum = 10000, Value = int.TryParse(_services.Settings.Get("preview.pptx.slide"), out var slide) ? slide : 2, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, IsEnabled = slideMode.SelectedIndex == (int)PptxThumbMode.Custom };
                // The mode is stored as the enum name, not the index, so the Enum.TryParse above
                // reads it back. Changing the mode also updates whether the number box is enabled,
                // then reloads the view model.
                slideMode.SelectionChanged += (_, _) => { slideNumber.IsEnabled = slideMode.SelectedIndex == (int)PptxThumbMode.Custom; _services.Settings.Set("preview.pptx.mode", ((PptxThumbMode)slideMode.SelectedIndex).ToString()); _vm.Reload(); };
                // A cleared NumberBox reports NaN, and the IsFinite check keeps that from being
                // saved. The value is truncated to int before it is stored. The view model reloads
                // only while Custom is selected; in other modes the number is just kept for later.
                slideNumber.ValueChanged += (_, _) => { if (double.IsFinite(slideNumber.Value)) { _services.Settings.Set("preview.pptx.slide", ((int)slideNumber.Value).ToString()); if (slideMode.SelectedIndex == (int)PptxThumbMode.Custom) _vm.Reload(); } };
                SettingsBody.Children.Add(slideMode); SettingsBody.Children.Add(slideNumber);
                // These three spacers add 4 + 8 + 4 = 16 pixels on top of the panel's own spacing.
                Space(); Space(2); Space();
                Section("Кеш миниатюр"); Space();
                // The done text appears only if both ClearAll and Reload return without throwing.
                Action("Очистить кеш превью", () => { _services.ThumbnailCache.ClearAll(); _vm.Reload(); }, "Кеш очищен.");
                Section("Поиск"); Space(2); Space();
                // History is cleared in three places: the stored value becomes an empty JSON array
                // "[]", the in-memory _searchHistory list is emptied, and the suggestion box loses
                // its source and is closed. This stops stale suggestions from remaining on screen.
                Action("Очистить историю поиска", () => { _services.Settings.Set("search.history", "[]"); _searchHistory.Clear(); SearchBox.ItemsSource = null; SearchBox.IsSuggestionListOpen = false; }, "История поиска очищена.");
                break;
            case 1:
                Section("В списке файлов");
                // Each Help call appends one key/description row, so the order of the calls is the
                // order of the rows.
                Help("Ctrl+C", "Копировать выбранные объекты."); Help("Ctrl+X", "Вырезать выбранные объекты."); Help("Ctrl+V", "Вставить в текущую папку."); Help("Ctrl+Z", "Отменить последнюю поддерживаемую файловую операцию текущего сеанса, включая Rename и удаление в Корзину из FM."); Help("F2", "Переименовать выбранные объекты."); Help("Delete", "Удалить выбранные объекты с подтверждением."); Help("Shift+Delete", "Удалить безвозвратно с подтверждением. Эта операция не отменяется."); Help("Набор букв", "Перейти к объекту по началу имени, когда фокус в списке файлов."); Help("ЛКМ", "Выбрать объект и показать его превью."); Help("Двойной ЛКМ", "Открыть папку; поддерживаемое изображение — в референсе, остальные файлы — в связанной программе."); Help("ПКМ", "Открыть контекстное меню файла, папки или свободной области.");
                Section("Выделение и Drag & Drop"); Help("Ctrl + ЛКМ", "Добавить объект к выделению или снять его выделение."); Help("Shift + ЛКМ", "Выделить диапазон объектов."); Help("Стрелки / Shift + стрелки", "Перейти по списку / расширить выделение диапазона."); Help("Ctrl + стрелки / Ctrl+Пробел", "Переместить фокус без изменения выделения / переключить выделение объекта в фокусе."); Help("ЛКМ по пустому месту + движение", "Выделить объекты рамкой. С Ctrl — сохранить прежнее выделение и добавить новое."); Help("Перетаскивание файлов", "Передать объекты Windows Shell. Без модификатора Windows выбирает доступную операцию по источнику и назначению."); Help("Ctrl при перетаскивании", "Запросить копирование, если целевая программа его поддерживает."); Help("Shift при перетаскивании", "Запросить перемещение, если оно поддерживается."); Help("Alt при перетаскивании", "Запросить создание ярлыка, если оно поддерживается."); Help("Esc при перетаскивании", "Отменить перенос файлов.");
                Section("В адресной строке и поиске"); Help("Ctrl+A", "Выделить текст поля ввода."); Help("Ctrl+C / Ctrl+X / Ctrl+V", "Копировать, вырезать или вставить текст."); Help("Enter в адресной строке", "Перейти по введённому пути."); Help("Enter в поиске", "Применить запрос или выбранную подсказку и сохранить запрос в истории."); Help("Esc в адресной строке", "Отменить ввод и вернуть текущий путь."); Help("Клик вне имени", "При одиночном переименовании: сохранить имя кликом на другой объект или пустое место."); Help("Esc при переименовании", "Отменить ввод нового имени.");
                Section("Предпросмотр"); Help("Колесо над превью", "Изменить масштаб относительно точки под курсором."); Help("Зажатая ЛКМ + движение", "Переместить увеличенное превью, если оно выходит за границы области просмотра. Курсор меняется на руку."); Help("Зажатое колесо + движение", "Переместить превью.");
                Section("Референс"); Help("Колесо", "Изменить масштаб изображения относительно курсора."); Help("Зажатая ЛКМ + движение", "Переместить изображение. В закреплённом поверх окон референсе — переместить само окно.");
                Section("Редактор"); Help("Колесо над изображением", "Изменить масштаб."); Help("Зажатое колесо + движение", "Переместить изображение в рабочей области."); Help("ЛКМ и перетаскивание", "Работать выбранным инструментом: рисовать, выделять область, двигать разметку или манипуляторы кадрирования. Размытие применяется после отпускания кнопки."); Help("Ctrl+Z / Ctrl+Y", "Отменить / повторить изменение редактора, когда фокус вне текстового поля."); Help("Ctrl+S", "Сохранить новую копию рядом с оригиналом, не закрывая редактор, когда фокус вне текстового поля."); Help("Delete", "Удалить выбранную разметку, когда фокус вне текстового поля."); Help("Esc", "Отменить текущий жест или неподтверждённое редактирование.");
                Section("3D-превью"); Help("Зажатая ЛКМ + движение", "Вращать модель."); Help("Колесо", "Приблизить или отдалить модель относительно курсора."); Help("Зажатое колесо + движение", "Переместить модель в плоскости экрана."); Help("Ctrl / Shift + ЛКМ + движение", "Переместить модель в плоскости экрана."); Help("Ctrl / Shift + зажатое колесо + движение", "Вращать модель.");
                Section("Пипетка и выбор цвета"); Help("ЛКМ по экрану", "При включённой пипетке выбрать цвет; каждый следующий щелчок обновляет выбор."); Help("Повторный клик по пипетке", "Закончить выбор цвета с экрана."); Help("ПКМ по цвету палитры", "Открыть меню «Удалить» для удаления сохранённого образца. Цвет уже оформленных папок и разметки сохраняется."); Help("Esc", "Выключить пипетку; вне режима пипетки — закрыть панель без применения цвета.");
                Section("Панели и рабочие каталоги"); Help("Перетаскивание заголовка", "Переместить окно с перемещаемым заголовком."); Help("Перетаскивание границы столбца", "Изменить ширину столбца в подробном списке."); Help("Перетаскивание границы каталога", "Изменить ширину боковой панели рабочих каталогов."); Help("ЛКМ по границе превью + движение", "Изменить ширину предпросмотра, включая сворачивание в компактную полосу."); Help("← на границе превью", "При фокусе на свёрнутой границе — раскрыть предпросмотр."); Help("Перетаскивание рабочего каталога", "Изменить его порядок в боковой панели. Esc отменяет перетаскивание."); Help("Колесо над списком / вкладками", "Прокрутить список по вертикали или ленту вкладок по горизонтали. В настройках прокручивается их содержимое.");
                break;
            // This section contains only headings and gaps built from Space units.
            case 2: Section("Файлы и папки"); Space(2); Space(2); Section("Цвета и метки"); Space(2); Space(2); Section("Поиск и оптимизация"); Space(2); Section("Предпросмотр и референсы"); Space(2); Space(2); Section("Редактор и размеры"); Space(2); Section("Важно знать"); Space(); break;
            // The license panel is appended into SettingsBody, so this section keeps the normal
            // scrolling set above.
            case 3: AddLicensePanel(SettingsBody); break;
            // The about panel replaces the body as the scroll view's content. Scrolling for it was
            // already switched off above.
            case 4: SettingsScroller.Content = CreateAboutPanel(); break;
        }
        // For sections 0 to 3 this returns SettingsBody, and for 4 the about panel. Any other
        // number returns an empty body, because nothing was added after Clear.
        return (UIElement)SettingsScroller.Content;
    }

    /// <summary>
    /// The open settings dialog's section body and scroll view; OnSettings sets both. The helpers
    /// below append to the body in call order, so the order of the calls is the order on screen.
    /// </summary>
    private StackPanel SettingsBody = new();
    /// <summary>
    /// _settingsScroll must be assigned before any section is built; the ! operator only suppresses
    /// the compiler's null warning.
    /// </summary>
    private ScrollViewer SettingsScroller => _settingsScroll!;

    /// <summary>
    /// Headings are upper-cased, as in the rename help.
    /// </summary>
    private void Section(string text) => SettingsBody.Children.Add(new TextBlock { Text = text.ToUpperInvariant(), TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("ZennedorTextBrush") });

    /// <summary>
    /// An empty gap; each unit adds 4 pixels to the body's own spacing.
    /// </summary>
    private void Space(int size = 1) => SettingsBody.Children.Add(new Border { Height = 4 * size });

    /// <summary>
    /// Puts the key in a fixed 130-wide column and its description in the rest of the row.
    /// </summary>
    private void Help(string key, string text)
    {
        // ColumnSpacing keeps 12 pixels between the key column and its description.
        var row = new Grid { ColumnSpacing = 12 };
        // The key column has a fixed width of 130, so descriptions line up across all rows. A
        // longer key wraps inside that width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        // A ColumnDefinition with no arguments defaults to star width, so the description takes
        // the rest of the row.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock { Text = key, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brush("ZennedorAccentLightBrush") });
        var description = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brush("ZennedorAccentBrush") };
        // Only the description needs SetColumn, because the key text block defaults to column 0.
        Grid.SetColumn(description, 1);
        row.Children.Add(description);
        SettingsBody.Children.Add(row);
    }

    /// <summary>
    /// The action runs on Click, which fires for user clicks but not when IsChecked is set in code.
    /// </summary>
    private void Toggle(string label, bool value, Action onToggle)
    {
        var toggle = new CheckBox { Content = label, IsChecked = value };
        toggle.Click += (_, _) => onToggle();
        SettingsBody.Children.Add(toggle);
    }

    /// <summary>
    /// A click runs the action and shows either the done text or the exception message in the line
    /// below, so exceptions never leave the handler.
    /// </summary>
    private void Action(string label, Action run, string doneText)
    {
        // Zero padding and left alignment put the link's text in line with the plain text rows
        // around it.
        var link = new HyperlinkButton { Content = label, Padding = new Thickness(0), Foreground = Brush("ZennedorAccentLightBrush"), HorizontalAlignment = HorizontalAlignment.Left };
        // The result line starts empty and gets text only after a click.
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("ZennedorAccentBrush") };
        link.Click += (_, _) =>
        {
            try
            {
                run();
                // doneText is set only after run returns. If run throws, the catch writes the
                // error instead, so success is never shown for a failed action.
                result.Text = doneText;
            }
            catch (Exception exception) { result.Text = "Не удалось выполнить действие: " + exception.Message; }
        };
        // The link and its result line are added one after the other, so the result always sits
        // directly under its link.
        SettingsBody.Children.Add(link);
        SettingsBody.Children.Add(result);
    }
}
