/*
 * Puts files on the Windows clipboard and reads them back in Explorer's own form: a file list
 * (CF_HDROP) and "Preferred DropEffect", which tells cut (move) from copy. Files that exist only
 * inside another program (FileGroupDescriptorW, such as a remote desktop's clipboard) are reported
 * by HasVirtualFiles and pasted through ShellDropSession. The clipboard may be held by another
 * program for a moment, so opening it is retried.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenneDor.App;

internal static class FileClipboard
{
    private const uint FileList = 15;
    private static readonly uint PreferredEffect = RegisterClipboardFormat("Preferred DropEffect");
    private static readonly uint VirtualFiles = RegisterClipboardFormat("FileGroupDescriptorW");

    public static bool HasFiles => IsClipboardFormatAvailable(FileList);
    public static bool HasVirtualFiles => IsClipboardFormatAvailable(VirtualFiles);

    public static async Task SetAsync(nint owner, IEnumerable<string> paths, bool move)
    {
        // The list is NUL-separated and ends with a second NUL, after a 20-byte DROPFILES header
        // whose first field is that offset and whose fWide field (offset 16) is 1.
        var names = Encoding.Unicode.GetBytes(string.Join('\0', paths) + "\0\0");
        var list = new byte[20 + names.Length];
        BitConverter.TryWriteBytes(list, 20);
        BitConverter.TryWriteBytes(list.AsSpan(16), 1);
        names.CopyTo(list, 20);
        await OpenAsync(owner);
        try
        {
            if (!EmptyClipboard()) throw new Win32Exception();
            // Explorer marks a copy as copy|link (5) and a cut as move (2).
            Put(FileList, list);
            Put(PreferredEffect, BitConverter.GetBytes(move ? 2 : 5));
        }
        finally { CloseClipboard(); }
    }

    public static async Task<(string[] Paths, bool Cut)> ReadAsync(nint owner)
    {
        if (!HasFiles) return ([], false);
        await OpenAsync(owner);
        try
        {
            var drop = GetClipboardData(FileList);
            if (drop == 0) return ([], false);
            var paths = new string[DragQueryFile(drop, uint.MaxValue, null, 0)];
            for (uint i = 0; i < paths.Length; i++)
            {
                var name = new StringBuilder((int)DragQueryFile(drop, i, null, 0) + 1);
                DragQueryFile(drop, i, name, (uint)name.Capacity);
                paths[i] = name.ToString();
            }
            var effect = GetClipboardData(PreferredEffect);
            var memory = effect == 0 ? 0 : GlobalLock(effect);
            var cut = memory != 0 && (Marshal.ReadInt32(memory) & 2) != 0;
            if (memory != 0) GlobalUnlock(effect);
            return (paths, cut);
        }
        finally { CloseClipboard(); }
    }

    private static async Task OpenAsync(nint owner)
    {
        for (var attempt = 0; !OpenClipboard(owner); attempt++)
        {
            if (attempt == 10) throw new IOException("Буфер обмена занят другой программой.");
            await Task.Delay(50);
        }
    }

    private static void Put(uint format, byte[] data)
    {
        const uint Movable = 0x0002;
        var handle = GlobalAlloc(Movable, (nuint)data.Length);
        var memory = handle == 0 ? 0 : GlobalLock(handle);
        if (memory == 0) { if (handle != 0) GlobalFree(handle); throw new OutOfMemoryException(); }
        Marshal.Copy(data, 0, memory, data.Length);
        GlobalUnlock(handle);
        // The clipboard owns the block once SetClipboardData succeeds; otherwise it is freed here.
        if (SetClipboardData(format, handle) == 0) { GlobalFree(handle); throw new Win32Exception(); }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint drop, uint index, StringBuilder? file, uint size);
}
