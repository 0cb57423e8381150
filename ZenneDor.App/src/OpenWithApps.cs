/*
 * Lists programs that can open a file extension and opens a file with the chosen one. Find walks
 * the shell's association handlers through VisitHandlers and turns each into an AppChoice. For
 * picture and print extensions it then adds editors found in the registry's uninstall entries. An
 * AppChoice either launches its executable directly or, when it has none, enumerates the handlers
 * again at open time and invokes the one whose name matches; ShowPicker shows the system dialog
 * instead.
 */
namespace ZenneDor.App;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Win32;

internal static class OpenWithApps
{
    /// <summary>
    /// Expects the extension with its leading dot, as in the list below; null or empty returns an
    /// empty list.
    /// </summary>
    public static List<AppChoice> Find(string extension)
    {
        var choices = new List<AppChoice>();
        if (string.IsNullOrEmpty(extension)) return choices;
        VisitHandlers(extension, handler =>
        {
            try
            {
                // A handler whose GetName fails is skipped by the outer catch. A failing GetUIName
                // falls back to the handler name without directory or extension.
                handler.GetName(out var handlerName);
                string name;
                try
                {
                    handler.GetUIName(out name);
                }
                catch (COMException)
                {
                    name = Path.GetFileNameWithoutExtension(handlerName);
                }
                // Executable is set only when the unquoted handler name is a fully qualified path
                // to an existing .exe. Any other name leaves it null, so Open goes through the
                // handler by name.
                var path = handlerName.Trim('"');
                if (!string.IsNullOrWhiteSpace(name)) choices.Add(new AppChoice(name, handlerName,
                    Path.IsPathFullyQualified(path) && File.Exists(path) &&
                        Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? path : null));
            }
            catch (COMException) { }
            // False keeps the walk going so every handler is collected.
            return false;
        });
        // Compared after ToLowerInvariant, so ".PNG" also adds editors.
        if (new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".psd", ".ai", ".eps", ".pdf" }
            .Contains(extension.ToLowerInvariant()))
            AddInstalledEditors(choices);
        return choices;
    }

    private static void VisitHandlers(string extension, Func<IAssocHandler, bool> visit)
    {
        // A failing HRESULT throws because the import is not PreserveSig, so the enumerator is set
        // inside the try.
        SHAssocEnumHandlers(extension, 1, out var enumerator);
        try
        {
            // Stops when Next reports anything but one fetched handler. Each handler is released
            // after visit returns or throws, so callbacks must not keep it, and a true result ends
            // the walk early.
            while (enumerator.Next(1, out var handler, out var count) == 0 && count == 1)
            {
                try
                {
                    if (visit(handler)) break;
                }
                finally { Marshal.ReleaseComObject(handler); }
            }
        }
        finally { Marshal.ReleaseComObject(enumerator); }
    }

    private static void AddInstalledEditors(List<AppChoice> choices)
    {
        // Scans both hives in both registry views, so one installation can be seen more than once;
        // the check below keeps one entry per executable path.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(name);
                    var display = key?.GetValue("DisplayName") as string ?? string.Empty;
                    var directory = key?.GetValue("InstallLocation") as string ?? string.Empty;
                    // The display name selects a fixed executable location relative to
                    // InstallLocation for five recognised editors, checked in this order. Other
                    // entries give null and are skipped.
                    var executable = display.Contains("Photoshop", StringComparison.OrdinalIgnoreCase) ? "Photoshop.exe"
                        : display.Contains("Illustrator", StringComparison.OrdinalIgnoreCase)
                            ? Path.Combine("Support Files", "Contents", "Windows", "Illustrator.exe")
                        : display.Contains("Krita", StringComparison.OrdinalIgnoreCase) ? Path.Combine("bin", "krita.exe")
                        : display.Contains("GIMP", StringComparison.OrdinalIgnoreCase) ? Path.Combine("bin", "gimp-2.10.exe")
                        : display.Contains("paint.net", StringComparison.OrdinalIgnoreCase) ? "paintdotnet.exe"
                        : null;
                    if (executable == null || string.IsNullOrEmpty(directory)) continue;
                    var path = Path.Combine(directory, executable);
                    // The duplicate check also covers handler choices with the same Executable,
                    // compared case-insensitively. Editors get no handler name, so Open always
                    // launches them directly.
                    if (File.Exists(path) && !choices.Any(choice => string.Equals(choice.Executable, path,
                        StringComparison.OrdinalIgnoreCase)))
                        choices.Add(new AppChoice(display, null, path));
                }
            }
    }

    /// <summary>
    /// Shows the Windows Open With dialog for one file.
    /// </summary>
    public static void ShowPicker(IntPtr window, string path)
    {
        // Flags is passed to the dialog as is; Class stays null.
        var info = new OpenAsInfo { File = path, Flags = 0x04 };
        var result = SHOpenWithDialog(window, ref info);
        // One specific failure code returns quietly. Any other failure throws, and success codes
        // are ignored.
        if (result < 0 && result != unchecked((int)0x800704c7))
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    /// <summary>
    /// HandlerName is the key Open uses to find the shell handler again, so it must equal what
    /// GetName returned during Find.
    /// </summary>
    internal sealed record AppChoice(string Name, string HandlerName, string? Executable = null)
    {
        /// <summary>
        /// Starts the chosen program with one local file path.
        /// </summary>
        public void Open(string path)
        {
            // Launches through the shell with the path as a single argument, so spaces in it need
            // no quoting.
            if (Executable != null)
            {
                var info = new ProcessStartInfo(Executable) { UseShellExecute = true };
                info.ArgumentList.Add(path);
                Process.Start(info);
                return;
            }
            var opened = false;
            // Handlers are looked up afresh because VisitHandlers released those seen in Find. The
            // first case-insensitive name match ends the walk whether or not Invoke succeeds.
            VisitHandlers(Path.GetExtension(path), handler =>
            {
                handler.GetName(out var name);
                if (!name.Equals(HandlerName, StringComparison.OrdinalIgnoreCase)) return false;
                var item = typeof(IShellItem).GUID;
                // The file becomes a shell item, which is bound with the two GUIDs to a data
                // object handed to the handler's Invoke. Both COM objects are released afterwards.
                SHCreateItemFromParsingName(path, 0, ref item, out var file);
                try
                {
                    var processor = new Guid("B8C0BD9F-ED24-455C-83E6-D5390C4FE8C4");
                    var data = new Guid("0000010E-0000-0000-C000-000000000046");
                    file.BindToHandler(0, ref processor, ref data, out var dataObject);
                    try { handler.Invoke(dataObject); opened = true; }
                    finally { Marshal.ReleaseComObject(dataObject); }
                }
                finally { Marshal.ReleaseComObject(file); }
                return true;
            });
            // Reached only when no handler with the stored name exists any more, since a failing
            // Invoke throws instead.
            if (!opened) throw new IOException("Выбранная программа больше недоступна. Выберите её заново в меню «Открыть с помощью».");
        }
    }

    /// <summary>
    /// Sequential Unicode layout, so field order must match the native structure SHOpenWithDialog
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string File;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Class;
        public uint Flags;
    }

    [ComImport, Guid("973810AE-9599-4B88-9E4D-6EE98C9552DA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumAssocHandlers
    {
        [PreserveSig] int Next(uint count, out IAssocHandler handler, out uint fetched);
    }
    /// <summary>
    /// Methods are declared in native slot order through Invoke, since COM calls by position.
    /// IEnumAssocHandlers and IShellItem declare only their first method, which needs no earlier
    /// slots.
    /// </summary>
    [ComImport, Guid("F04061AC-1659-4A3F-A954-775AA57FC083"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAssocHandler
    {
        void GetName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string path, out int index);
        [PreserveSig] int IsRecommended();
        void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string description);
        void Invoke([MarshalAs(UnmanagedType.Interface)] object data);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object data);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(IntPtr window, ref OpenAsInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHAssocEnumHandlers(string extension, uint filter, out IEnumAssocHandlers handlers);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext,
        ref Guid iid, out IShellItem item);
}
