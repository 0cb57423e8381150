/*
 * Attached property that, while true on a ProgressBar, replaces its Foreground with a copy of the
 * theme gradient spanning the content width, or with a solid first-stop brush while the bar is
 * indeterminate. Each bar's State lives in a weak table, so the table doesn't keep the bar alive,
 * and it recomputes the brush on load, resize and IsIndeterminate changes. Turning the property
 * off disposes the State, which unhooks those and restores the original Foreground.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public static class ProgressGradientReveal
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ProgressGradientReveal),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProgressBar, State> States = new();

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not ProgressBar bar) return;
        // Any prior State is disposed before a new one is added, so ConditionalWeakTable.Add never
        // meets a duplicate key.
        if (States.TryGetValue(bar, out var old)) { old.Dispose(); States.Remove(bar); }
        if ((bool)args.NewValue) States.Add(bar, new State(bar));
    }

    private sealed class State : IDisposable
    {
        private readonly ProgressBar _bar;
        private readonly Brush? _original;
        /// <summary>
        /// Absolute mapping fixes the gradient in pixels, so a partly filled bar shows only the
        /// gradient's start.
        /// </summary>
        private readonly LinearGradientBrush _gradient = new()
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Windows.Foundation.Point(0, 0)
        };
        private readonly SolidColorBrush _cold;
        private readonly long _indeterminateToken;

        public State(ProgressBar bar)
        {
            _bar = bar;
            _original = bar.Foreground;
            var theme = (LinearGradientBrush)Application.Current.Resources["FileTouchGradientBrush"];
            foreach (var stop in theme.GradientStops)
                _gradient.GradientStops.Add(new GradientStop { Color = stop.Color, Offset = stop.Offset });
            _cold = new SolidColorBrush(theme.GradientStops[0].Color);
            bar.Loaded += OnLoaded;
            bar.SizeChanged += OnSizeChanged;
            _indeterminateToken = bar.RegisterPropertyChangedCallback(ProgressBar.IsIndeterminateProperty,
                (_, _) => Update());
            Update();
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => Update();
        private void OnSizeChanged(object sender, SizeChangedEventArgs args) => Update();

        private void Update()
        {
            _gradient.EndPoint = new Windows.Foundation.Point(
                Math.Max(1, _bar.ActualWidth - _bar.Padding.Left - _bar.Padding.Right), 0);
            _bar.Foreground = _bar.IsIndeterminate ? _cold : _gradient;
        }

        public void Dispose()
        {
            _bar.Loaded -= OnLoaded;
            _bar.SizeChanged -= OnSizeChanged;
            _bar.UnregisterPropertyChangedCallback(ProgressBar.IsIndeterminateProperty, _indeterminateToken);
            // Restores the original only if Foreground is still one of these brushes, so a brush
            // set elsewhere in the meantime is kept.
            if (ReferenceEquals(_bar.Foreground, _gradient) || ReferenceEquals(_bar.Foreground, _cold))
                _bar.Foreground = _original;
        }
    }
}
