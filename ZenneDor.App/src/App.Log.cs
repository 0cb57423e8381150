/*
 * The startup log: one timestamped line per message in startup.log under the app's data folder.
 * Kept apart from App.xaml.cs so the app's classes that log can compile before the main window.
 */
using System;
using System.IO;

namespace ZenneDor.App;

public partial class App
{
    public static void Log(string message)
    {
        // Any failure to write is swallowed, so the exception handlers can call this without
        // throwing again.
        try
        {
            string dir = FileTouchStartupState.DataDirectory;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "startup.log"),
                $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
