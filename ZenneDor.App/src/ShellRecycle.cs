/*
 * Sends one file or folder to the Recycle Bin through the Windows shell's IFileOperation COM
 * interface, and moves it back later from an undo record. Delete queues a single DeleteItem with a
 * progress sink and runs it synchronously. It then reads what the sink's PostDeleteItem callback
 * recorded: the result code, whether the item went away, and the parsing name of the recycled
 * copy. Restore takes the undo item's Current path as the item to move and its Original path as
 * the folder and name to move it back to. Both methods get their COM objects from Create and
 * Parse, and release them in finally blocks after PerformOperations has returned.
 */
using System.Runtime.InteropServices;

namespace ZenneDor.App;

internal static class ShellRecycle
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string name, nint context, ref Guid iid, out IShellItem item);

    public static ZenneDor.Core.FileUndoItem? Delete(string path, bool folder, nint owner)
    {
        // The policy check runs before any COM object is created, so a refused path costs nothing
        // and leaves nothing to release.
        if (ZenneDor.Core.FileDeletionPolicy.RequiresPermanentDelete(path))
            throw new IOException("В этом расположении нет локальной Корзины. Для удаления без восстановления используйте Shift+Delete.");
        IFileOperation op = Create(owner);
        // Parsed inside the try, so a path the shell cannot parse still releases the operation.
        IShellItem? item = null;
        // The sink is handed to native code by DeleteItem, and Delete reads its fields once
        // PerformOperations returns.
        DeleteSink? sink = new(path, folder);
        try
        {
            item = Parse(path);
            // Keep Shell silent, fail early and remember the exact destination for a scoped undo.
            op.SetOperationFlags(OperationFlags.Silent | OperationFlags.NoErrorUi |
                OperationFlags.NoConnectedElements | OperationFlags.WantNukeWarning |
                OperationFlags.RecycleOnDelete | OperationFlags.EarlyFailure);
            op.DeleteItem(item, sink);
            op.PerformOperations();
            op.GetAnyOperationsAborted(out bool aborted);
            // The sink's error is checked before the abort flag, so a failing HRESULT from the
            // shell surfaces as its own exception rather than the generic cancellation message.
            if (sink.Error < 0) Marshal.ThrowExceptionForHR(sink.Error);
            if (aborted || !sink.Deleted) throw new IOException("Удаление отменено Windows.");
            // Item is set only in PostDeleteItem, when the shell reports a created recycled item
            // and its display name could be read; otherwise the item is in the bin without an
            // undo record, and null is returned.
            return sink.Item;
        }
        finally
        {
            if (item != null) Marshal.ReleaseComObject(item);
            Marshal.ReleaseComObject(op);
            // Keeps the managed sink reachable until the native operation, which holds a pointer
            // to it, has finished.
            GC.KeepAlive(sink);
        }
    }

    public static void Restore(ZenneDor.Core.FileUndoItem item, nint owner)
    {
        // Restoring over an existing file or folder is refused up front, so nothing of the same
        // name is overwritten or merged.
        if (File.Exists(item.Original) || Directory.Exists(item.Original))
            throw new IOException("Исходное имя занято: " + item.Original);
        // For example, Original "D:\Docs\a.txt" gives the folder "D:\Docs" and the name "a.txt". A
        // root path gives null, and Directory.Exists(null) is false, so that case also ends in the
        // exception below.
        string? directory = Path.GetDirectoryName(item.Original);
        if (!Directory.Exists(directory)) throw new IOException("Исходная папка больше не существует: " + directory);
        IFileOperation op = Create(owner);
        // Parsed inside the try, so a recycled copy that no longer exists still releases what was
        // already created.
        IShellItem? source = null, destinationFolder = null;
        try
        {
            source = Parse(item.Current); destinationFolder = Parse(directory!);
            op.SetOperationFlags(OperationFlags.Silent | OperationFlags.NoErrorUi |
                OperationFlags.NoConnectedElements | OperationFlags.EarlyFailure);
            // The original file name is passed as the new name, so the recycled item gets back its
            // old name and not whatever name it has in the bin.
            op.MoveItem(source, destinationFolder, Path.GetFileName(item.Original), null);
            op.PerformOperations();
            op.GetAnyOperationsAborted(out bool aborted);
            // Success is confirmed on disk rather than taken from the absence of an exception
            // alone.
            if (aborted || (!File.Exists(item.Original) && !Directory.Exists(item.Original)))
                throw new IOException("Windows не восстановил объект из Корзины.");
        }
        finally
        {
            if (source != null) Marshal.ReleaseComObject(source);
            if (destinationFolder != null) Marshal.ReleaseComObject(destinationFolder);
            Marshal.ReleaseComObject(op);
        }
    }

    private static IFileOperation Create(nint owner)
    {
        // Creates the COM class with this CLSID and casts it to IFileOperation; every
        // IFileOperation method not marked PreserveSig turns a failing HRESULT into an exception.
        IFileOperation? op = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(new("3ad05575-8857-4850-9277-11b85bdb8e09"))!)!;
        // Any shell UI the operation raises is parented to this window handle; 0 means no owner.
        op.SetOwnerWindow(owner);
        return op;
    }

    private static IShellItem Parse(string path)
    {
        // Asks the shell for an IShellItem for the path with no bind context (0). A bad or missing
        // path yields a failing HRESULT, which the next line throws.
        Guid guid = typeof(IShellItem).GUID; int hr = SHCreateItemFromParsingName(path, 0, ref guid, out IShellItem item);
        Marshal.ThrowExceptionForHR(hr);
        return item;
    }

    /// <summary>
    /// Bit values combined with | and passed to IFileOperation.SetOperationFlags.
    /// </summary>
    [Flags]
    private enum OperationFlags : uint
    {
        Silent = 0x4,
        NoErrorUi = 0x400,
        NoConnectedElements = 0x2000,
        WantNukeWarning = 0x4000,
        RecycleOnDelete = 0x80000,
        EarlyFailure = 0x100000,
    }

    private enum SIGDN : uint
    {
        /// <summary>
        /// The kind of name asked of the recycled item in PostDeleteItem; the resulting string is
        /// stored in the undo item.
        /// </summary>
        DesktopAbsoluteParsing = 0x80028000,
    }

    /// <summary>
    /// Methods must stay in this order, because COM interop binds them by vtable slot and not by
    /// name.
    /// </summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        void Advise(IFileOperationProgressSink sink, out uint cookie);
        void Unadvise(uint cookie);
        void SetOperationFlags(OperationFlags flags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        void SetProgressDialog(nint dialog);
        void SetProperties(nint properties);
        void SetOwnerWindow(nint owner);
        void ApplyPropertiesToItem(IShellItem item);
        void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        void RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, IFileOperationProgressSink? sink);
        void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object items, [MarshalAs(UnmanagedType.LPWStr)] string name);
        void MoveItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name, IFileOperationProgressSink? sink);
        void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem destination);
        void CopyItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name, IFileOperationProgressSink? sink);
        void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem destination);
        void DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        void NewItem(IShellItem destination, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, IFileOperationProgressSink? sink);
        void PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class DeleteSink(string original, bool folder) : IFileOperationProgressSink
    {
        public int Error;
        public bool Deleted;
        public ZenneDor.Core.FileUndoItem? Item;

        public int StartOperations() => 0;
        public int FinishOperations(int result) => 0;
        public int PreRenameItem(uint flags, IShellItem item, string? name) => 0;
        public int PostRenameItem(uint flags, IShellItem item, string? name, int result, IShellItem created) => 0;
        public int PreMoveItem(uint flags, IShellItem item, IShellItem destination, string? name) => 0;
        public int PostMoveItem(uint flags, IShellItem item, IShellItem destination, string? name, int result, IShellItem created) => 0;
        public int PreCopyItem(uint flags, IShellItem item, IShellItem destination, string? name) => 0;
        public int PostCopyItem(uint flags, IShellItem item, IShellItem destination, string? name, int result, IShellItem created) => 0;
        public int PreDeleteItem(uint flags, IShellItem item) => 0;
        /// <summary>
        /// The result is stored even when negative, so Delete can rethrow it. When the name of the
        /// created item cannot be read, the failure is only logged: Deleted stays true and Item
        /// stays null.
        /// </summary>
        public int PostDeleteItem(uint flags, IShellItem item, int result, IShellItem created)
        {
            Error = result; Deleted = result >= 0;
            if (result >= 0 && created != null)
            {
                nint value = 0;
                // The shell allocates the display-name string with the COM task allocator, so the
                // finally block frees it once it has been copied into a managed string.
                try { created.GetDisplayName(SIGDN.DesktopAbsoluteParsing, out value); Item = new(original, Marshal.PtrToStringUni(value)!, folder, ZenneDor.Core.FileUndoKind.Recycled); }
                catch (Exception ex) { App.Log("recycle identity: " + ex.Message); }
                finally { if (value != 0) Marshal.FreeCoTaskMem(value); }
            }
            return 0;
        }
        public int PreNewItem(uint flags, IShellItem destination, string? name) => 0;
        public int PostNewItem(uint flags, IShellItem destination, string? name, string? template, uint attributes, int result, IShellItem created) => 0;
        public int UpdateProgress(uint total, uint done) => 0;
        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }

    /// <summary>
    /// PreserveSig keeps each int as the HRESULT returned to the shell, and the declaration order
    /// must match the native vtable.
    /// </summary>
    [ComVisible(true)]
    [Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int result);
        [PreserveSig] int PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? name);
        [PreserveSig] int PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? name, int result, IShellItem created);
        [PreserveSig] int PreMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name);
        [PreserveSig] int PostMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name, int result, IShellItem created);
        [PreserveSig] int PreCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name);
        [PreserveSig] int PostCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name, int result, IShellItem created);
        [PreserveSig] int PreDeleteItem(uint flags, IShellItem item);
        [PreserveSig] int PostDeleteItem(uint flags, IShellItem item, int result, IShellItem created);
        [PreserveSig] int PreNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name);
        [PreserveSig] int PostNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, uint attributes, int result, IShellItem created);
        [PreserveSig] int UpdateProgress(uint total, uint done);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }

    /// <summary>
    /// Only GetDisplayName is called; the members before it are declared so that it lands in the
    /// right vtable slot.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, ref Guid handler, ref Guid iid, out nint result);
        void GetParent(out IShellItem? parent);
        void GetDisplayName(SIGDN name, out nint value);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem item, uint hint, out int order);
    }
}
