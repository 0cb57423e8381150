/*
 * Counts an app as installed when the classes root has either an edit command or a default icon
 * key for the given extension, and checks three file types this way.
 */
namespace ZenneDor.App;

using Microsoft.Win32;

/// <summary>Проверка установленных у пользователя приложений по ассоциациям файлов.</summary>
public static class InstalledApps
{
    public static bool IsInstalled(string name)
        => HasKey(name + @"\shell\edit\command")
        || HasKey(name + @"\DefaultIcon");

    /// <summary>Opens the key only to see that it exists, and closes it at once.</summary>
    private static bool HasKey(string path)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(path);
        return key is not null;
    }

    public static bool Photoshop => IsInstalled(".psd");
    public static bool Illustrator => IsInstalled(".ai");
    public static bool PowerPoint => IsInstalled(".pptx");
}
