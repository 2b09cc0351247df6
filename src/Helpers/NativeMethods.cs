using System;
using System.Runtime.InteropServices;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    /// <summary>
    /// user32 calls that bring the wait window's owner to the foreground.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out WaitWindow.RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
