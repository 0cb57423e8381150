/*
 * Confirmation prompts that need no window state: only the XamlRoot the dialog is shown in.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenneDor.App;

internal static class StaticPrompts
{
    /// <summary>
    /// Asks before a destructive action and returns true only for «Удалить»; Cancel is the default
    /// button, so Enter alone does not confirm.
    /// </summary>
    public static async Task<bool> Danger(XamlRoot root, string title, string text)
    {
        var dialog = new ContentDialog { Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, PrimaryButtonText = "Удалить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = root };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
