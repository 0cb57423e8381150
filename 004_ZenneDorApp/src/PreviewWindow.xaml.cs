/*
 * Provides a separate window that shows preview content handed over from the main window. The
 * static _instance field always points at the most recently constructed PreviewWindow, and
 * UpdatePreviewContent does nothing until one exists. LaunchExternalPreview creates a window on
 * first use and reuses it afterwards, placing the preview and notepad content in its two panes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Core;
using System.Text.Json;
using WinRT.Interop;
using ZenneDor.App.Commands;

namespace ZenneDor.App;

public sealed partial class PreviewWindow : Window
{
    private static PreviewWindow _instance;

    public PreviewWindow()
    {
        this.InitializeComponent();

        this.Title = "Preview Window";
        this.ExtendsContentIntoTitleBar = false;

        // Every construction overwrites this field, so the newest window is the one
        // UpdatePreviewContent targets.
        _instance = this;

        //NOTE: MainWindow may be null here; it is only required in the AppVersion path
        // Setup key event handlers
        var keyboardHandler = new KeyboardHandler(MainWindow.GetInstance());
        keyboardHandler.RegisterForPreview(this);
    }

    private static Window memoized_PreviewWindow = null;

    private static Window GetMemoizedPreviewWindow()
    {
        // The window is created on the first call and reused afterwards. Its constructor also sets
        // _instance, which makes UpdatePreviewContent usable.
        if (memoized_PreviewWindow != null) return memoized_PreviewWindow;

        memoized_PreviewWindow = new PreviewWindow();
        return memoized_PreviewWindow;
    }

    public static void LaunchExternalPreview(FileEntry file, ContentControl previewContent, ContentControl notepadTab)
    {
        Window previewWindow = GetMemoizedPreviewWindow();

        if (previewWindow is not PreviewWindow pWindow)
            return;

        Preview.PreviewResult result = Preview.GetPreview(file.FullName);

        pWindow.ContentBox.Content = previewContent.Content;
        pWindow.ContentBoxRightPane.Content = notepadTab.Content;
        // The window title is the file's full path.
        pWindow.Title = $"{file.FullName}";
        pWindow.Activate();
    }

    public static void UpdatePreviewContent(string fileName, ContentControl previewContent,
        Preview.PreviewResult result = null)
    {
        // Returns without effect until a PreviewWindow has been constructed.
        if (_instance == null)
            return;

        _instance.Title = $"{fileName}";
        _instance.ContentBox.Content = previewContent.Content;
    }
}
