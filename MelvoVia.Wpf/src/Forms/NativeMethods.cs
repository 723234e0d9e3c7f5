/*
 * Declares the Win32 SetParent call, which makes one window a child of another.
 */
using System;
using System.Runtime.InteropServices;

namespace MelvoVia.Wpf.Forms
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    }
}
