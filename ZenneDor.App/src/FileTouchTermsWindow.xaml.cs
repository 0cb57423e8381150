/*
 * Builds a dark-themed terms window entirely in code and exposes the user's choice as the
 * awaitable Decision task. The terms text is read from FileTouchStartupState.TermsPath and split
 * into paragraph blocks inside a scrolling border. A link opens a privacy dialog. Two buttons
 * either save acceptance through the supplied TermsAcceptanceStore or decline. Every way out of
 * the window resolves Decision once: true only after the store succeeds, false for exit or any
 * other close.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using System.Text.RegularExpressions;

namespace ZenneDor.App
{
    public sealed partial class FileTouchTermsWindow : Window
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Decision does not run inline inside a
        /// button handler or during Close. TrySetResult is used everywhere because several handlers
        /// race to complete it, and only the first call counts.
        /// </summary>
        private readonly TaskCompletionSource<bool> _decision =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<bool> Decision => _decision.Task;

        public FileTouchTermsWindow(TermsAcceptanceStore store)
        {
            Title = "Условия использования FileTouch";
            AppWindow.Resize(new Windows.Graphics.SizeInt32(780, 760));
            AppWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 23, 24, 45);
            AppWindow.TitleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 233, 230, 242);
            // The caption buttons reuse the title bar colors so the bar reads as one dark strip.
            AppWindow.TitleBar.ButtonBackgroundColor = AppWindow.TitleBar.BackgroundColor;
            AppWindow.TitleBar.ButtonForegroundColor = AppWindow.TitleBar.ForegroundColor;
            var root = new Grid
            {
                Background = ThemeBrush("ZennedorBgBrush"),
                RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark,
                Padding = new Thickness(24), RowSpacing = 16
            };
            // Row 0 holds the heading, since Grid children default to row 0. Row 1 takes the
            // remaining height for the scrolling terms, row 2 holds the privacy block and row 3
            // holds the buttons.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(new TextBlock
            {
                Text = "Условия использования FileTouch",
                FontSize = 22,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush("ZennedorTextBrush")
            });
            var panel = new StackPanel { Spacing = 14 };
            // Splits the trimmed terms text on blank lines, including lines that hold only
            // whitespace, so each paragraph becomes its own selectable TextBlock. Leading '#' and
            // space characters are stripped from each block and every '**' is removed, so '##
            // Scope' shows as 'Scope'. A missing or unreadable file makes File.ReadAllText throw
            // out of the constructor.
            foreach (var section in Regex.Split(
                File.ReadAllText(FileTouchStartupState.TermsPath).Trim(),
                @"\r?\n\s*\r?\n"))
                panel.Children.Add(new TextBlock
                {
                    Text = section.TrimStart('#', ' ').Replace("**", ""),
                    TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                    FontSize = 14, Foreground = ThemeBrush("ZennedorTextBrush")
                });
            var scroll = new ScrollViewer
            {
                Content = panel, Padding = new Thickness(16),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var border = new Border
            {
                Child = scroll, BorderBrush = ThemeBrush("ZennedorBorderBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12)
            };
            Grid.SetRow(border, 1);
            root.Children.Add(border);
            var privacy = new StackPanel { Spacing = 6 };
            var privacyLink = new HyperlinkButton
            {
                Content = "Конфиденциальность", HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0)
            };
            privacyLink.Click += async (_, _) =>
            {
                // XamlRoot is read from root when the link is clicked, after the window content is
                // loaded. A WinUI 3 ContentDialog cannot be shown without it.
                var dlg = new ContentDialog
                {
                    Title = "Конфиденциальность",
                    Content = "Отдельная политика конфиденциальности FileTouch ещё согласуется и пока "
                        + "не включена в эту сборку. Принятие условий использования не является отдельным "
                        + "согласием на обработку данных.\n\nВопросы: info@support.example",
                    CloseButtonText = "Закрыть",
                    XamlRoot = root.XamlRoot,
                    RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark,
                    Background = ThemeBrush("ZennedorBgBrush"),
                    Foreground = ThemeBrush("ZennedorTextDimBrush"),
                    BorderBrush = ThemeBrush("ZennedorBorderBrush")
                };
                // Overrides the dialog's button brushes locally so its close button matches the
                // app palette.
                dlg.Resources["ButtonBackground"] = ThemeBrush("ZennedorHoverBrush");
                dlg.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("ZennedorHoverBrush");
                await dlg.ShowAsync();
            };
            privacy.Children.Add(privacyLink);
            privacy.Children.Add(new TextBlock
            {
                Text = "Принимаются условия использования. Отдельная политика конфиденциальности ещё согласуется.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("ZennedorAccentLightBrush")
            });
            // Stays empty unless saving acceptance fails. It sits in row 2 under the privacy note.
            var error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("ZennedorTextBrush")
            };
            privacy.Children.Add(error);
            Grid.SetRow(privacy, 2);
            root.Children.Add(privacy);
            var actions = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var exit = new Button
            {
                Content = "Выйти",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ZennedorPrimaryButton"]
            };
            var accept = new Button
            {
                Content = "Принять условия и продолжить",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ZennedorPrimaryButton"]
            };
            exit.Click += (_, _) => { _decision.TrySetResult(false); Close(); };
            accept.Click += (_, _) =>
            {
                try
                {
                    // Acceptance is saved first. If Accept throws, Decision stays pending, the
                    // window stays open and the message appears in the error block, so the user
                    // can retry or exit.
                    store.Accept(DateTimeOffset.UtcNow);
                    // The window stays open: it is the app's only window until the main window
                    // has been activated, and closing it first would end the app. App closes it
                    // after that.
                    _decision.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    error.Text = $"Не удалось сохранить решение: {exception.Message}";
                }
            };
            actions.Children.Add(exit);
            actions.Children.Add(accept);
            Grid.SetRow(actions, 3);
            root.Children.Add(actions);
            Content = root;
            // Covers closing from the title bar or the system. After accept or exit this call does
            // nothing, because Decision is already set.
            Closed += (_, _) => _decision.TrySetResult(false);
        }
        /// <summary>
        /// Looks up a brush by key in the application resources and casts it, so each key passed in
        /// must name a Brush defined there.
        /// </summary>
        internal static Brush ThemeBrush(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }
}
