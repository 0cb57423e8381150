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
        => Registry.ClassesRoot.OpenSubKey(name + @"\shell\edit\command") is not null
        || Registry.ClassesRoot.OpenSubKey(name + @"\DefaultIcon") is not null;

    public static bool Photoshop => IsInstalled(".psd");
    public static bool Illustrator => IsInstalled(".ai");
    public static bool PowerPoint => IsInstalled(".pptx");
}
