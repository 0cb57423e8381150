/*
 * The pointer look while the screen colour picker samples: outside the picker the system arrow,
 * text and hand cursors are replaced by a crosshair, since other programs' windows set their own
 * cursors; over the picker, and after Dispose, the user's cursor scheme is restored.
 */
using System.Runtime.InteropServices;

namespace ZenneDor.App;

internal sealed class EyedropperCursor : IDisposable
{
    /// <summary>OCR_NORMAL, OCR_IBEAM and OCR_HAND: the shapes a pointer shows over ordinary windows.</summary>
    private static readonly uint[] Replaced = [32512, 32513, 32649];
    private bool _sampling;

    public EyedropperCursor(nint pickerWindow, ScreenColorPicker.Point start)
        => SetSampling(GetAncestor(WindowFromPoint(start), 2) != pickerWindow);

    public void SetSampling(bool sampling)
    {
        if (sampling == _sampling) return;
        _sampling = sampling;
        if (!sampling) { Restore(); return; }
        // SetSystemCursor takes ownership of (and destroys) the handle, so each shape gets a copy.
        foreach (var shape in Replaced)
            if (!SetSystemCursor(CopyIcon(LoadCursor(0, 32515)), shape))
                throw new System.ComponentModel.Win32Exception();
    }

    public void Dispose() { if (_sampling) { _sampling = false; Restore(); } }

    /// <summary>SPI_SETCURSORS reloads the cursors of the user's scheme.</summary>
    private static void Restore() => SystemParametersInfo(0x0057, 0, 0, 0);

    [DllImport("user32.dll")] private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")] private static extern nint CopyIcon(nint icon);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetSystemCursor(nint cursor, uint id);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, nint value, uint winIni);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(ScreenColorPicker.Point point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
}
