/*
 * Declares the user32 functions FindWindowEx and SetWindowText for managed calls. CharSet.Auto
 * binds them to the Unicode entry points.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixnorel.VSMain
{
    static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern bool SetWindowText(IntPtr hWnd, string lpString);
    }
}
