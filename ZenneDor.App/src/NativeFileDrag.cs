/*
 * Starts an OLE drag of local files from the calling thread and reports whether a drop target
 * accepted it. Start initializes OLE, hands DoDragDrop a Files data object and a Source that ends
 * the drag on mouse-up or Escape, and uninitializes OLE afterwards. Files serves two formats: the
 * file list (format 15) and the registered "Preferred DropEffect". Each GetData call builds the
 * requested one fresh in a global memory block, and Formats enumerates those same two. DoDragDrop
 * blocks until the drag ends, so Start only proceeds while the left button that began the drag is
 * still held.
 */
namespace ZenneDor.App;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// Starts a native copy drag with Explorer-compatible file list clipboard data.
/// </summary>
public static class NativeFileDrag
{
    /// <summary>
    /// Starts dragging the specified local files if the left mouse button is still down.
    /// </summary>
    /// <param name="paths">Local paths to copy.</param>
    /// <returns><c>true</c> when Explorer completed the copy; otherwise, <c>false</c>.</returns>
    public static bool Start(string[] paths)
    {
        const int MouseButtonLeft = 1;
        const int LeftMouseButtonMask = 0x8000;
        // GetAsyncKeyState sets the high bit while the key is down. If the left button is already
        // released, or there is nothing to drag, Start returns false before OLE is touched.
        if (paths.Length == 0 || (GetAsyncKeyState(MouseButtonLeft) & LeftMouseButtonMask) == 0)
        {
            return false;
        }

        // A failing HRESULT throws here, before the try, so no uninitialize is attempted. Success
        // codes, including the one for an already initialized thread, pass through.
        Marshal.ThrowExceptionForHR(OleInitialize(0));
        try
        {
            // Blocks until Source ends the drag; effect receives what the target reports it did
            // with the data. Only copy (1) is allowed, so a target cannot move the files away.
            var result = DoDragDrop(new Files(paths), new Source(), 1, out var effect);
            Marshal.ThrowExceptionForHR(result);
            // 0x40100 is the code Source returns on left-button release, so true needs both a drop
            // and a nonzero effect from the target. Escape or a refusing target yields false.
            // ThrowExceptionForHR ignores these positive codes.
            return result == 0x40100 && effect != 0;
        }
        finally
        {
            // Balances the successful OleInitialize even when the drag throws.
            OleUninitialize();
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(IntPtr reserved);

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("ole32.dll")]
    private static extern int DoDragDrop(IDataObject data, IDropSource source, uint allowed, out uint effect);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr handle);

    /// <summary>
    /// Holds only the path array and renders data on demand, so nothing is owned between calls.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Files : IDataObject
    {
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        /// <summary>
        /// Registered once per process, since the same name always yields the same id. The cast
        /// lets it be compared with FORMATETC.cfFormat.
        /// </summary>
        private static readonly short PreferredEffect = (short)RegisterClipboardFormat("Preferred DropEffect");
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string[] _paths;

        public Files(string[] paths) => _paths = paths;

        /// <summary>
        /// Describes the file-list format; PreferredFormat has the same shape for the registered
        /// format, and EnumFormatEtc lists both.
        /// </summary>
        private static FORMATETC Format { get => new()
        {
            cfFormat = 15,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        }; }

        private static FORMATETC PreferredFormat { get => new()
        {
            cfFormat = PreferredEffect,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        }; }

        /// <summary>
        /// Accepts either offered format only for content aspect with a medium mask that includes
        /// HGLOBAL. Any other request gets DV_E_FORMATETC.
        /// </summary>
        public int QueryGetData(ref FORMATETC format) => (format.cfFormat == 15 ||
            format.cfFormat == PreferredEffect) &&
                format.dwAspect == DVASPECT.DVASPECT_CONTENT && (format.tymed & TYMED.TYMED_HGLOBAL) != 0
                ? 0 : DV_E_FORMATETC;

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            // Unsupported requests throw a COMException carrying DV_E_FORMATETC, which reaches the
            // caller as the HRESULT.
            Marshal.ThrowExceptionForHR(QueryGetData(ref format));
            var isPreferredEffect = format.cfFormat == PreferredEffect;
            // Each path is followed by a null and the list ends with an extra one: ["a","b"]
            // becomes "a\0b\0\0", which is 5 UTF-16 chars or 10 bytes.
            var paths = System.Text.Encoding.Unicode.GetBytes(string.Join('\0', _paths) + "\0\0");
            const uint MovableZeroInitialized = 2u | 0x0040;
            // The file-list block is a 20-byte header plus the paths, so the example above
            // allocates 30 bytes. The preferred-effect block holds one 4-byte value.
            var size = isPreferredEffect ? 4 : 20 + paths.Length;
            // Header bytes 4 to 15 are never written, so they rely on the zero-initializing flag.
            var handle = GlobalAlloc(MovableZeroInitialized, (nuint)size);
            if (handle == IntPtr.Zero)
            {
                throw new OutOfMemoryException();
            }

            var memory = GlobalLock(handle);
            if (memory == IntPtr.Zero)
            {
                // Freed here because no medium will carry the handle back to a caller.
                GlobalFree(handle);
                throw new OutOfMemoryException();
            }

            try
            {
                if (isPreferredEffect)
                {
                    Marshal.WriteInt32(memory, 1);
                }
                else
                {
                    // Offset 0 holds 20, where the path list starts, and offset 16 is set to 1.
                    // The encoded paths follow at offset 20.
                    Marshal.WriteInt32(memory, 20);
                    Marshal.WriteInt32(memory + 16, 1);
                    Marshal.Copy(paths, 0, memory + 20, paths.Length);
                }
            }
            finally
            {
                GlobalUnlock(handle);
            }

            // No release object is set, so the receiver of the medium owns and frees the handle.
            // Every call returns a new block.
            medium = new STGMEDIUM
            {
                tymed = TYMED.TYMED_HGLOBAL,
                unionmember = handle,
            };
        }

        /// <summary>
        /// Each call creates a fresh enumerator starting at the first format. Any direction other
        /// than get throws.
        /// </summary>
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) => direction == DATADIR.DATADIR_GET
            ? new Formats(new[] { Format, PreferredFormat })
            : throw new COMException("Not implemented", unchecked((int)0x80004001));

        public void GetDataHere(ref FORMATETC f, ref STGMEDIUM m) => throw new COMException("Not implemented", unchecked((int)0x80004001));

        public int GetCanonicalFormatEtc(ref FORMATETC input, out FORMATETC output)
        {
            // Copies the request with the target device cleared and returns a fixed success code.
            output = input;
            output.ptd = 0;
            return 0x40130;
        }

        public void SetData(ref FORMATETC f, ref STGMEDIUM m, bool release)
        {
            // Incoming data is discarded, but when ownership is passed in, the medium is released
            // so it does not leak.
            if (release) ReleaseStgMedium(ref m);
        }

        public int DAdvise(ref FORMATETC f, ADVF flags, IAdviseSink sink, out int connection)
        {
            // Change notifications are unsupported, so no connection is ever created and DUnadvise
            // has nothing to undo.
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection)
        {
        }

        public int EnumDAdvise(out IEnumSTATDATA enumerator)
        {
            enumerator = null!;
            return OLE_E_ADVISENOTSUPPORTED;
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Formats : IEnumFORMATETC
    {
        /// <summary>
        /// The formats array is fixed; _position is the cursor shared by Next, Skip, Reset and
        /// Clone.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly FORMATETC[] _formats;
        private int _position;

        public Formats(FORMATETC[] formats) => _formats = formats;

        /// <summary>
        /// Copies up to count formats and writes the number copied into fetched when it is
        /// supplied. Returns 0 only when all requested were supplied: with two formats, Next(5)
        /// writes 2 and returns 1, and later calls write 0 until Reset.
        /// </summary>
        public int Next(int count, FORMATETC[] output, int[] fetched)
        {
            var written = 0;
            while (written < count && _position < _formats.Length) output[written++] = _formats[_position++];
            if (fetched != null && fetched.Length > 0) fetched[0] = written;
            return written == count ? 0 : 1;
        }

        public int Skip(int count)
        {
            // Clamped to what remains, so skipping past the end stops there and returns 1.
            var skipped = Math.Min(count, _formats.Length - _position);
            _position += skipped;
            return skipped == count ? 0 : 1;
        }

        public int Reset()
        {
            _position = 0;
            return 0;
        }

        public void Clone(out IEnumFORMATETC copy)
        {
            // The clone shares the array but advances its own cursor from the same position.
            copy = new Formats(_formats) { _position = _position };
        }
    }

    /// <summary>
    /// Lets the drag source control a native drag operation.
    /// </summary>
    [ComVisible(true)]
    [Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropSource
    {
        /// <summary>
        /// Decides whether a drag operation continues, drops, or is cancelled.
        /// </summary>
        [PreserveSig]
        int QueryContinueDrag([MarshalAs(UnmanagedType.Bool)] bool escape, uint keys);

        /// <summary>
        /// Lets the source adjust its cursor for the current drag operation.
        /// </summary>
        [PreserveSig]
        int GiveFeedback(uint effect);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Source : IDropSource
    {
        /// <summary>
        /// Escape cancels. A cleared bit 1 in keys means the left button was released, which drops
        /// with the code Start checks for. Anything else continues with 0.
        /// </summary>
        public int QueryContinueDrag(bool escape, uint keys) => escape
            ? unchecked((int)0x40101)
            : (keys & 1) == 0 ? 0x40100 : 0;

        /// <summary>
        /// Returns one fixed code for every effect.
        /// </summary>
        public int GiveFeedback(uint effect) => unchecked((int)0x40102);
    }
}
