/// <summary>
/// Exposes the user32 MessageBox call that shows the launcher's failure message.
/// </summary>
internal static class Native
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int MessageBox(nint window, string text, string caption, uint type);
}
