/*
 * Joins the app to Windows Explorer. Register adds (or removes) a per-user "open in FileTouch"
 * command on folders and on the empty space inside a folder; Explorer starts the app with the
 * folder as its argument. A second instance started that way hands the folder over a named pipe
 * to the running one (ForwardAsync) and quits; the running one accepts such folders in
 * ListenAsync.
 */
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace ZenneDor.App;

internal static class ExplorerIntegration
{
    private const string FolderKey = @"Software\Classes\Directory\shell\FileTouch";
    private const string BackgroundKey = @"Software\Classes\Directory\Background\shell\FileTouch";
    /// <summary>One pipe per user, so instances of other users are never reached.</summary>
    private static readonly string PipeName = "TalsaZa.FileTouch.Open." + Environment.UserName;

    public static bool IsRegistered
    {
        get { using var key = Registry.CurrentUser.OpenSubKey(FolderKey + @"\command"); return key is not null; }
    }

    public static void Register(bool enabled)
    {
        // %1 is the folder clicked on, %V the folder whose empty space was clicked.
        foreach (var (name, argument) in new[] { (FolderKey, "%1"), (BackgroundKey, "%V") })
        {
            if (!enabled) { Registry.CurrentUser.DeleteSubKeyTree(name, false); continue; }
            using var key = Registry.CurrentUser.CreateSubKey(name);
            key.SetValue("", "Открыть папку в FileTouch");
            key.SetValue("Icon", Environment.ProcessPath!);
            using var command = key.CreateSubKey("command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"{argument}\"");
        }
    }

    /// <summary>Points a registered command at this executable, in case the app has moved.</summary>
    public static void RefreshIfRegistered()
    {
        try { if (IsRegistered) Register(true); }
        catch (Exception ex) { App.Log("explorer integration: " + ex.Message); }
    }

    /// <summary>The folder given on the command line, or null.</summary>
    public static string? LaunchFolder()
    {
        var folder = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(Directory.Exists);
        return folder is null ? null : Path.GetFullPath(folder);
    }

    /// <summary>True when a running instance took the folder; false when none answers in time.</summary>
    public static async Task<bool> ForwardAsync(string folder)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(1000);
            var bytes = Encoding.UTF8.GetBytes(folder + "\n");
            await pipe.WriteAsync(bytes);
            await pipe.FlushAsync();
            var answer = new byte[1];
            return await pipe.ReadAsync(answer) == 1 && answer[0] == 1;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return false; }
    }

    /// <summary>Accepts folders from later instances until cancelled; each is passed to open.</summary>
    public static async Task ListenAsync(Action<string> open, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                await using var pipe = server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                var folder = await reader.ReadLineAsync(ct);
                var accepted = folder is not null && Directory.Exists(folder);
                if (accepted) open(folder!);
                await pipe.WriteAsync(new[] { (byte)(accepted ? 1 : 0) }, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                App.Log("explorer hand-over: " + ex.Message);
                // The pipe could not be made (another instance holds it): stop rather than retry.
                if (server is null) return;
            }
        }
    }
}
