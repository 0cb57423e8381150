/*
 * Builds the app's shared services once, on first access to Instance, and hands the same database
 * to every store that needs one. Property initializers run before the constructor body, so the
 * model thumbnail decoder and slide renderer already exist when the thumbnail service is built
 * from them.
 */
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.App;

/// <summary>Общие сервисы приложения.</summary>
public sealed class AppServices
{
    public static AppServices Instance { get; } = new();

    public Database Db { get; }
    public ModelThumbnailDecoder ModelThumbnails { get; } = new();
    public IPptxSlideRenderer PptxRenderer { get; } = new PowerPointSlideRenderer(App.Log);
    public ThumbnailCacheStore ThumbnailCache { get; }
    public ThumbnailService Thumbnails { get; }
    public IMediaExtractor MediaExtractor { get; } = new OfficeMediaExtractor();
    public SettingsStore Settings { get; }
    public UserColorPalette UserColors { get; }
    internal FmClientLicensing? Licensing { get; }
    internal bool LicensingRequested { get; } = FmClientLicensing.Requested;
    /// <summary>
    /// Returns true for every capability when licensing was not requested. When it was requested,
    /// returns false if licensing failed to start; otherwise the session decides.
    /// </summary>
    internal bool CanUsePro(string capability)
        => !LicensingRequested || Licensing?.Session.CanUse(capability) == true;
    public FileOperationHistory FileHistory { get; } = new();
    public TerminalLauncher TerminalLauncher { get; } = new();
    public ZenneDor.Index.WorkLocationStore WorkLocations { get; }
    public ZenneDor.Metadata.FavoriteService Favorites { get; }
    public ZenneDor.Metadata.ColorTagService ColorTags { get; }
    public ZenneDor.Metadata.FolderLabelService FolderLabels { get; }
    public ZenneDor.Metadata.RecentProjectService RecentProjects { get; }

    private AppServices()
    {
        // In review startup the database lives in the startup data directory; otherwise Database
        // receives null.
        Db = new Database(FileTouchStartupState.IsReview
            ? Path.Combine(FileTouchStartupState.DataDirectory, "zennedor.db")
            : null);
        ThumbnailCache = new ThumbnailCacheStore(Db);
        var xr = new JpegXrDecoder();
        Thumbnails = new ThumbnailService(ThumbnailCache, 3, xr, PptxRenderer, [new ShellThumbnailDecoder(), ModelThumbnails]);
        // One decoder instance serves both the thumbnail service and the static image converter.
        ImageConverter.JpegXrDecoder = xr;
        Settings = new SettingsStore(Db);
        UserColors = new UserColorPalette(Settings);
        if (LicensingRequested)
        {
            // A licensing failure is logged by exception type only and leaves Licensing null,
            // which CanUsePro turns into a refusal.
            try { Licensing = new FmClientLicensing(Db); }
            catch (Exception error) { App.Log("licensing initialization: " + error.GetType().Name); }
        }
        WorkLocations = new WorkLocationStore(Db);
        Favorites = new FavoriteService(Db);
        ColorTags = new ColorTagService(Db);
        FolderLabels = new FolderLabelService(Db);
        RecentProjects = new RecentProjectService(Db);
    }
}

/// <summary>Итог действия сервиса: Ok или текст ошибки для пользователя.</summary>
public sealed record OperationResult(bool Ok, string Message = "");

/// <summary>
/// Starts a console in the folder through the shell, so Windows shows it in the default terminal
/// application.
/// </summary>
public sealed class TerminalLauncher
{
    public Task<OperationResult> OpenFolderAsync(string folder)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe") { WorkingDirectory = folder, UseShellExecute = true });
            return Task.FromResult(new OperationResult(true));
        }
        catch (System.ComponentModel.Win32Exception error) { return Task.FromResult(new OperationResult(false, error.Message)); }
    }
}
