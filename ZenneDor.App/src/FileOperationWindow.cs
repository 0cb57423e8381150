/*
 * A small separate window that shows the progress of one move or copy and can cancel it. Report
 * takes the transfer's progress (it is handed to Progress<T>, so it runs on the UI thread), and
 * Cancellation is the token source the transfer watches. The cancel button and closing the window
 * both cancel it. Dispose closes the window once the transfer has ended, whatever the outcome.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZenneDor.Core;

namespace ZenneDor.App;

internal sealed class FileOperationWindow : Window, IDisposable
{
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1 };
    private readonly string _verb;
    private bool _disposed, _closed;

    public CancellationTokenSource Cancellation { get; } = new();

    public FileOperationWindow(bool move, int count)
    {
        _verb = move ? "Перемещение" : "Копирование";
        Title = $"{_verb} — FileTouch";
        _status.Text = $"{_verb}: {count}…";
        var cancel = new Button { Content = "Отмена", HorizontalAlignment = HorizontalAlignment.Right };
        // Cancelling takes effect between items: what was already transferred stays where it is.
        cancel.Click += (_, _) => { Cancellation.Cancel(); cancel.IsEnabled = false; _status.Text = "Отмена…"; };
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(20) };
        panel.Children.Add(_status);
        panel.Children.Add(_progress);
        panel.Children.Add(cancel);
        Content = panel;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(460, 190));
        // Closing the window by hand is the same as pressing «Отмена».
        Closed += (_, _) => { _closed = true; if (!_disposed) Cancellation.Cancel(); };
    }

    public void Report(TransferProgress progress)
    {
        if (_disposed) return;
        _progress.Maximum = Math.Max(1, progress.Total);
        _progress.Value = Math.Min(progress.Completed, progress.Total);
        _status.Text = $"{_verb}: {progress.Completed} из {progress.Total}\n{progress.Name}";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_closed) Close();
        Cancellation.Dispose();
    }
}
