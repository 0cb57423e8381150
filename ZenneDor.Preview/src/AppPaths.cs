/*
 * Folders of the program itself. WorkDirectory is where copies made by the program (converted
 * images) are written: a folder of its own beside the default database, under the
 * user's local application data.
 */
namespace ZenneDor.Preview;

public static class AppPaths
{
    public static string WorkDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneDor", "Work");
}
