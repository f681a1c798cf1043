/*
 * Declares the Win32 CreateFile import and its flag constants, which open a WinUSB device path and
 * return its handle as a SafeFileHandle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuadDraw
{
    /// <summary>
    /// File API used to open the WinUSB device path.
    /// </summary>
    internal sealed class FileIo
    {
        internal static class NativeMethods
        {
            internal const UInt32 FILE_ATTRIBUTE_NORMAL = 0x80;
            internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
            internal const UInt32 FILE_SHARE_READ = 1;
            internal const UInt32 FILE_SHARE_WRITE = 2;
            internal const UInt32 GENERIC_READ = 0x80000000;
            internal const UInt32 GENERIC_WRITE = 0x40000000;
            internal const UInt32 OPEN_EXISTING = 3;

            /// <summary>
            /// On failure CreateFile returns an invalid handle. SetLastError keeps the Win32 error
            /// for Marshal.GetLastWin32Error, and CharSet.Auto selects the Unicode CreateFileW on
            /// current Windows.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            internal static extern SafeFileHandle CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode,
                IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);
        }
    }
}
