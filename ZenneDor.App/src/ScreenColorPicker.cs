/*
 * Lets the user click anywhere on screen to sample that pixel's colour, through a low-level mouse
 * hook installed on the UI thread. PickAsync keeps all shared state in one Session, installs
 * Session.Mouse as the hook and starts a timer that runs Session.Tick about every 33 ms. A left
 * click outside the picker is swallowed and sampled on button-down, then reported on button-up.
 * Picking continues until Escape, cancellation or an error completes the session's task, and the
 * finally block always stops the timer, disposes the cursor and removes the hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ZenneDor.App;

/// <summary>Считывает цвет любой точки экрана через WH_MOUSE_LL.</summary>
static class ScreenColorPicker
{
    public static async Task PickAsync(
        nint pickerWindow,
        Action<Windows.UI.Color> onSample,
        CancellationToken cancellationToken)
    {
        var session = new Session
        {
            pickerWindow = pickerWindow,
            onSample = onSample,
            cancellationToken = cancellationToken,
        };
        session.completion = new TaskCompletionSource();
        // The hook callback posts each sampled colour back through this queue, so onSample runs on
        // the calling thread.
        session.dispatcher = DispatcherQueue.GetForCurrentThread();
        using var registration = session.cancellationToken.Register(session.Cancel);
        HookProc proc = session.Mouse;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += session.Tick;
        var module = GetModuleHandle(null!);
        // Thread id 0 makes the hook global. A zero handle means installation failed; it becomes
        // an exception below, and the finally block then skips unhooking.
        session.hook = SetWindowsHookEx(WH_MOUSE_LL, proc, module, 0);
        try
        {
            if (session.hook == 0) throw new System.ComponentModel.Win32Exception(
                "Global mouse hook is unavailable.");
            if (GetCursorPos(out var point))
                session.cursor = new EyedropperCursor(session.pickerWindow, point);
            timer.Start();
            // Resuming on the captured context keeps the finally block on the UI thread that owns
            // the timer.
            await session.completion.Task.ConfigureAwait(true);
        }
        finally
        {
            timer.Stop();
            session.cursor?.Dispose();
            if (session.hook != 0) UnhookWindowsHookEx(session.hook);
            // Only proc holds the hook's delegate: kept alive until the hook is removed, so the
            // collector cannot free it while Windows still calls it.
            GC.KeepAlive(proc);
        }
    }

    private sealed class Session
    {
        public nint pickerWindow;
        public nint hook;
        public bool pressed;
        public Windows.UI.Color? sampled;
        public Exception? sampleError;
        public TaskCompletionSource completion = null!;
        public DispatcherQueue dispatcher = null!;
        public Action<Windows.UI.Color> onSample = null!;
        public EyedropperCursor? cursor;
        public CancellationToken cancellationToken;
        /// <summary>
        /// The target counts as the picker when it is the picker window or one of its children, or
        /// when the picker appears in the owner chain starting at the target's root window. This
        /// way, clicks on the picker and its owned popups are never sampled.
        /// </summary>
        public bool IsPicker(nint target)
        {
            if (target == pickerWindow || IsChild(pickerWindow, target)) return true;
            for (var owner = GetAncestor(target, gaRoot);
                 owner != 0;
                 owner = GetWindow(owner, gwOwner))
                if (owner == pickerWindow) return true;
            return false;
        }

        public nint Mouse(int code, nint message, nint data)
        {
            // Button-down does the sampling and first resets earlier results, so a stale colour or
            // error from a previous click is never reported.
            if (code >= 0 && message == wmLeftButtonDown)
            {
                var input = Marshal.PtrToStructure<MouseInput>(data);
                var target = WindowFromPoint(input.Position);
                if (IsPicker(target))
                    return CallNextHookEx(hook, code, message, data);

                pressed = true;
                sampled = null;
                sampleError = null;
                var screen = GetDC(0);
                try
                {
                    // A missing screen DC and an all-ones GetPixel result are both treated as
                    // failure, and the error is held until button-up.
                    var pixel = screen == 0 ? uint.MaxValue
                        : GetPixel(screen, input.Position.X, input.Position.Y);
                    if (pixel == uint.MaxValue)
                        sampleError = new System.ComponentModel.Win32Exception(
                            "Screen pixel is unavailable.");
                    else
                        sampled = Windows.UI.Color.FromArgb(
                            255, (byte)pixel, (byte)(pixel >> 8), (byte)(pixel >> 16));
                }
                finally { if (screen != 0) ReleaseDC(0, screen); }
                // Returning nonzero without calling the next hook swallows the press, so the
                // window under the cursor never sees the click.
                return 1;
            }

            // The pressed flag pairs this release with a press the hook swallowed. Releases of
            // clicks that went through to the picker fall to the next hook.
            if (code >= 0 && pressed && message == wmLeftButtonUp)
            {
                pressed = false;
                if (sampleError != null)
                    completion.TrySetException(sampleError);
                else if (sampled is { } color)
                    dispatcher.TryEnqueue(() =>
                    {
                        if (!completion.Task.IsCompleted)
                            onSample(color);
                    });
                return 1;
            }

            return CallNextHookEx(hook, code, message, data);
        }

        public void Tick(object? sender, object? e)
        {
            // The high bit means Escape is held at this tick, which ends the pick normally rather
            // than as canceled.
            if ((GetAsyncKeyState(vkEscape) & 0x8000) != 0)
                completion.TrySetResult();
            if (GetCursorPos(out var point))
            {
                // Switches the cursor's sampling look depending on whether it hovers the picker;
                // any error here ends the pick with that error.
                try { cursor!.SetSampling(!IsPicker(WindowFromPoint(point))); }
                catch (Exception error) { completion.TrySetException(error); }
            }
        }

        public void Cancel() => completion.TrySetCanceled(cancellationToken);
    }

    private const int gaRoot = 2;
    private const int gwOwner = 4;
    private const int WH_MOUSE_LL = 14;
    private const int wmLeftButtonDown = 0x0201;
    private const int wmLeftButtonUp = 0x0202;
    private const int vkEscape = 0x1B;

    [StructLayout(LayoutKind.Sequential)]
    struct MouseInput
    {
        public Point Position;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(
        int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string name);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll")] static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] static extern nint GetDC(nint window);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] static extern uint GetPixel(nint dc, int x, int y);

    delegate nint HookProc(int code, nint message, nint data);

    internal struct Point
    {
        public int X, Y;
    }
}
