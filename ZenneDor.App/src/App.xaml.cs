/*
 * Starts the app and records failures: the constructor sends unhandled XAML, domain and unobserved
 * task exceptions to a log file, and launch asks for terms acceptance, tries to hand a
 * shell-opened folder to a running instance, and otherwise opens the main window on that folder. A
 * named mutex lives until the main window closes, under a separate name in review mode.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using ZenneDor.Core;

namespace ZenneDor.App;

public partial class App : Application
{
    public static MainWindow? Main { get; private set; }
    /// <summary>
    /// Drops build metadata after '+', so "2.1.0+abc" shows as "2.1.0", and falls back to "1.0.0"
    /// when the attribute is absent.
    /// </summary>
    public static string DisplayVersion { get; } =
        (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "1.0.0").Split('+')[0];
    private readonly System.Threading.Mutex _installationMutex = new(
        false,
        FileTouchStartupState.IsReview
            ? @"Local\TalsaZa.FileTouch.LegalReview.Running"
            : @"Local\TalsaZa.FileTouch.Running");

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
            Log("Unhandled XAML: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("Unhandled domain: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Log("Unobserved task: " + e.Exception);
    }
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            var terms = FileTouchStartupState.TermsStore();
            FileTouchTermsWindow? terms_window = null;
            if (!terms.IsAccepted)
            {
                terms_window = new FileTouchTermsWindow(terms);
                terms_window.Activate();
                // Declining ends the app before any shell integration or main window runs.
                if (!await terms_window.Decision) { Exit(); return; }
            }
            string? folder = null;
            if (!FileTouchStartupState.IsReview)
            {
                ExplorerIntegration.RefreshIfRegistered();
                folder = ExplorerIntegration.LaunchFolder();
                // When another instance accepts the folder, this process quits without opening its
                // own window.
                if (folder != null && await ExplorerIntegration.ForwardAsync(folder))
                {
                    terms_window?.Close();
                    Exit();
                    return;
                }
            }
            Main = new MainWindow();
            Main.Closed += (_, _) => _installationMutex.Dispose();
            if (folder != null) Main.OpenExternalFolder(folder);
            Main.Activate();
            // The terms window is closed only after the main window has been activated.
            terms_window?.Close();
        }
        catch (Exception ex)
        {
            // Logs the failure with a launch prefix, then rethrows so it still propagates.
            Log("OnLaunched: " + ex); throw;
        }
    }
}
