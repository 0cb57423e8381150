/*
 * Lets a window take mouse-wheel input through a Windows hook, and also offers static helpers that
 * read the cursor position. For each wheel message, OnMouse finds the window under the cursor, and
 * HandleWheel accepts it only when that window is the owner or one of its child windows. It
 * converts the point to client coordinates and passes it to the wheel callback. When the callback
 * returns true, the message is swallowed; otherwise it goes on down the hook chain.
 */
using System.Runtime.InteropServices;

namespace ZenneDor.App;

internal sealed class WindowMouseInput : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public Point Position;
        public uint Data, Flags, Time;
        /// <summary>
        /// Field order and sizes mirror the native hook structure read by Marshal.PtrToStructure;
        /// changing them shifts Data and breaks the wheel delta.
        /// </summary>
        public nuint ExtraInfo;
    }

    private nint _hook;
    private readonly nint _window;
    private readonly Func<double, double, int, bool> _wheel;
    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced for as long as the hook is
    /// installed; this field is where that reference is kept.
    /// </summary>
    private readonly HookProc _callback;

    /// <summary>
    /// Installs a low-level mouse hook for the whole session; wheel is called with client
    /// coordinates of window and the wheel delta, and returns true when it used the message.
    /// </summary>
    public WindowMouseInput(nint window, Func<double, double, int, bool> wheel)
    {
        _window = window;
        _wheel = wheel;
        _callback = OnMouse;
        _hook = SetWindowsHookEx(14, _callback, GetModuleHandle(null!), 0);
    }

    public static bool TryGetScreenCursor(out Point point) => GetCursorPos(out point);
    /// <summary>
    /// False when either call fails; otherwise the point is relative to the window's client area.
    /// </summary>
    public static bool TryGetClientCursor(nint window, out Point point) => GetCursorPos(out point) && ScreenToClient(window, ref point);
    /// <summary>
    /// True only while key 0x01 is reported down, meaning the high bit 0x8000 of GetAsyncKeyState
    /// is set.
    /// </summary>
    public static bool TryGetDragPosition(out Point point) => GetCursorPos(out point) && (GetAsyncKeyState(0x01) & 0x8000) != 0;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(nint window, ref Point point);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string name);

    internal bool HandleWheel(nint target, int screenX, int screenY, int delta)
    {
        // After Dispose has set _hook to 0, wheel input is never claimed.
        if (_hook == 0 || (target != _window && !IsChild(_window, target)))
            return false;

        Point point = new() { X = screenX, Y = screenY };
        return ScreenToClient(_window, ref point) && _wheel(point.X, point.Y, delta);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message == 0x20A)
        {
            var input = Marshal.PtrToStructure<MouseInput>(data);
            try
            {
                // Resolve the target under the mouse.
                if (GetCursorPos(out Point screen) &&
                    HandleWheel(WindowFromPoint(screen), screen.X, screen.Y, (short)(input.Data >> 16)))
                    return 1;
            }
            catch (Exception ex) { App.Log("mouse wheel: " + ex); }
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// Dispose can safely be called more than once, because the hook handle is cleared after the
    /// first unhook.
    /// </summary>
    public void Dispose() { if (_hook == 0) return; UnhookWindowsHookEx(_hook); _hook = 0; }
}
