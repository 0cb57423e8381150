/*
 * Lets the app act as both ends of shell drag and drop. SetSource wraps file paths in a shell data
 * object and gives it to a WinRT DataPackage. A session built around a data object reads its file
 * paths first. Over then binds a folder's shell drop target and reports the effect, Drop delivers
 * the data, and Leave or Dispose cancels. PasteVirtualFiles runs that sequence once for the
 * clipboard's data object, and Drop does nothing unless Over has bound a target.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using WinRT;

namespace ZenneDor.App;

internal sealed class ShellDropSession : IDisposable
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(
        string name, nint context, out nint pidl, uint mask, out uint attributes);
    [DllImport("shell32.dll")]
    private static extern int SHCreateShellItemArrayFromIDLists(
        uint count, nint[] pidls, out IShellItemArray result);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, nint context, ref Guid iid, out IShellItem item);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(
        nint drop, uint index, System.Text.StringBuilder? file, uint size);
    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("ole32.dll")]
    private static extern int OleGetClipboard(out IDataObject data);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// Clears the Alt flag and sets it again only when altDown is true, so the result follows the
    /// live key rather than the incoming modifiers.
    /// </summary>
    internal static Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers WithAltState(
        Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers modifiers,
        bool altDown)
        => (modifiers
            & ~Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Alt)
           | (altDown
               ? Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Alt
               : 0);

    /// <summary>
    /// Key 0x12 is polled here, and its high bit decides the Alt flag before conversion.
    /// </summary>
    public static uint CurrentOleKeyState(
        Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers modifiers)
        => OleKeyState(WithAltState(modifiers, (GetAsyncKeyState(0x12) & 0x8000) != 0));

    /// <summary>
    /// Maps each modifier to its own key-state bit, so left button plus Control gives 0x0009.
    /// </summary>
    public static uint OleKeyState(
        Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers modifiers)
        => (uint)((modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.LeftButton) ? 0x0001 : 0)
           | (modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.RightButton) ? 0x0002 : 0)
           | (modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Shift) ? 0x0004 : 0)
           | (modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Control) ? 0x0008 : 0)
           | (modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.MiddleButton) ? 0x0010 : 0)
           | (modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Alt) ? 0x0020 : 0));

    public string[] Paths { get; }
    public string? TargetPath { get; private set; }
    public uint WindowsProposedEffect { get; private set; }

    public ShellDropSession(DataPackageView view)
    {
        _data = view.As<IDataObject>();
        Paths = ReadPaths(_data);
    }

    private ShellDropSession(IDataObject data)
    {
        _data = data;
        Paths = ReadPaths(data);
    }

    /// <summary>
    /// Keys 9 are left button plus Control in OleKeyState terms, and 1 is the only allowed effect.
    /// Any result from Over other than exactly 1 raises IOException. Drop then uses keys 8, which
    /// is Control with the button released. If Over throws, disposing the session sends DragLeave.
    /// </summary>
    public static void PasteVirtualFiles(string destination)
    {
        Marshal.ThrowExceptionForHR(OleGetClipboard(out var data));
        try
        {
            using var session = new ShellDropSession(data);
            if (session.Over(destination, 9, 1) != 1)
                throw new IOException("Windows не может принять файлы удалённого буфера в этой папке.");
            session.Drop(8, 1);
        }
        finally { Marshal.ReleaseComObject(data); }
    }

    /// <summary>
    /// Each path becomes an ID list, and a parse failure throws. The finally block still frees
    /// every ID list already parsed and releases the array and data object.
    /// </summary>
    public static void SetSource(DataPackage package, string[] paths)
    {
        var pidls = new List<nint>();
        IShellItemArray? array = null;
        object? data = null;
        try
        {
            foreach (var path in paths)
            {
                Marshal.ThrowExceptionForHR(SHParseDisplayName(path, 0, out var pidl, 0, out _));
                pidls.Add(pidl);
            }
            Marshal.ThrowExceptionForHR(SHCreateShellItemArrayFromIDLists(
                (uint)pidls.Count, [.. pidls], out array));
            var dataObject = new Guid("B8C0BD9F-ED24-455C-83E6-D5390C4FE8C4");
            var iid = typeof(IDataObject).GUID;
            array.BindToHandler(0, ref dataObject, ref iid, out data);
            package.As<IDataObjectProvider>().SetDataObject((IDataObject)data);
        }
        finally
        {
            if (data is not null) Marshal.ReleaseComObject(data);
            if (array is not null) Marshal.ReleaseComObject(array);
            foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <returns>Разрешённый эффект, выбранный системой для этой конкретной папки.</returns>
    public uint Over(string path, uint keys, uint allowed)
    {
        // Paths are compared case-insensitively. A new path leaves the old target and binds a
        // fresh one with DragEnter, while the same path sends DragOver. A null path returns 0, as
        // does a path whose target was already used by Drop.
        WindowsProposedEffect = 0;
        GetCursorPos(out var point);
        var effect = allowed;
        if (!string.Equals(path, TargetPath, StringComparison.OrdinalIgnoreCase))
        {
            Leave();
            if (path is null) return 0;
            var iid = typeof(IShellItem).GUID;
            Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, 0, ref iid, out var item));
            try
            {
                var handler = new Guid("3981E225-F559-11D3-8E3A-00C04F6837D5");
                iid = typeof(IDropTarget).GUID;
                item.BindToHandler(0, ref handler, ref iid, out var target);
                _target = (IDropTarget)target;
                TargetPath = path;
                // TargetPath is set before DragEnter, so if DragEnter fails, the next call with
                // the same path goes to DragOver on this target.
                Marshal.ThrowExceptionForHR(_target.DragEnter(_data, keys, point, ref effect));
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        else if (_target is not null)
            Marshal.ThrowExceptionForHR(_target.DragOver(keys, point, ref effect));
        else return 0;

        // Keeps only the bits that both the target proposed and the caller allowed, within the
        // three low effect bits; the property exposes this full set.
        WindowsProposedEffect = effect & allowed & 7;
        // Isolates the lowest set bit: for 6, 6 & (0 - 6) is 2.
        var selected = WindowsProposedEffect & (0 - WindowsProposedEffect);
        // A result of 2 is refused when the path is an existing folder and every source already
        // sits directly in it, for example C:\A\x.txt over C:\A\. With no source paths this also
        // gives 0.
        return selected == 2
               && System.IO.Directory.Exists(path)
               && Paths.All(source => string.Equals(
                   System.IO.Path.GetDirectoryName(
                       System.IO.Path.TrimEndingDirectorySeparator(source)),
                   System.IO.Path.TrimEndingDirectorySeparator(path),
                   StringComparison.OrdinalIgnoreCase))
            ? 0
            : selected;
    }

    /// <summary>
    /// The target is detached before Drop and released afterwards even on failure, so a later Leave
    /// or Dispose never sends DragLeave after a drop. The returned effect is masked to the three
    /// low bits.
    /// </summary>
    public uint Drop(uint keys, uint allowed)
    {
        if (_target is null) return 0;
        GetCursorPos(out var point);
        var effect = allowed;
        var target = _target;
        _target = null;
        try
        {
            Marshal.ThrowExceptionForHR(target.Drop(_data, keys, point, ref effect));
            return effect & 7;
        }
        finally { Marshal.ReleaseComObject(target); }
    }

    /// <summary>
    /// Fields are cleared before DragLeave runs, so the session is reset even if DragLeave throws;
    /// its HRESULT is ignored.
    /// </summary>
    private void Leave()
    {
        var target = _target;
        _target = null;
        TargetPath = null;
        if (target is null) return;
        try { target.DragLeave(); }
        finally { Marshal.ReleaseComObject(target); }
    }

    public void Dispose() => Leave();

    /// <summary>
    /// Returns an empty array when the data object offers no file list in the queried format.
    /// Otherwise it asks for the count with index uint.MaxValue and for each name's length, adding
    /// one for the terminating character.
    /// </summary>
    private static string[] ReadPaths(IDataObject data)
    {
        var format = new FORMATETC
        {
            cfFormat = 15,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        };
        if (data.QueryGetData(ref format) != 0) return [];
        data.GetData(ref format, out var medium);
        try
        {
            var count = DragQueryFile(medium.unionmember, uint.MaxValue, null, 0);
            var list = new System.Collections.Generic.List<string>();
            for (uint i = 0; i < count; i++)
            {
                var length = DragQueryFile(medium.unionmember, i, null, 0) + 1;
                var value = new System.Text.StringBuilder((int)length);
                DragQueryFile(medium.unionmember, i, value, (uint)value.Capacity);
                list.Add(value.ToString());
            }
            return list.ToArray();
        }
        finally { ReleaseStgMedium(ref medium); }
    }

    /// <summary>
    /// PreserveSig returns HRESULTs, which callers check with ThrowExceptionForHR, except for
    /// DragLeave.
    /// </summary>
    [ComImport, Guid("00000122-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDropTarget
    {
        [PreserveSig]
        int DragEnter(IDataObject data, uint keys, Point point, ref uint effect);
        [PreserveSig]
        int DragOver(uint keys, Point point, ref uint effect);
        [PreserveSig]
        int DragLeave();
        [PreserveSig]
        int Drop(IDataObject data, uint keys, Point point, ref uint effect);
    }

    /// <summary>
    /// Only BindToHandler is declared, so it must stay first, since COM calls go by slot order.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(
            nint context, ref Guid handler, ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out object result);
    }

    [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(
            nint context, ref Guid handler, ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out object result);
    }

    [ComImport, Guid("3D25F6D6-4B2A-433C-9184-7C33AD35D001"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataObjectProvider
    {
        void GetDataObject(out IDataObject data);
        void SetDataObject(IDataObject data);
    }

    /// <summary>
    /// Dispose does not release this object; PasteVirtualFiles releases its clipboard object
    /// itself.
    /// </summary>
    private readonly IDataObject _data;
    /// <summary>
    /// Set between DragEnter in Over and the next Leave or Drop.
    /// </summary>
    private IDropTarget? _target;

    /// <summary>
    /// Passed by value to the drop target as the screen position read by GetCursorPos.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X;
        public int Y;
    }
}
