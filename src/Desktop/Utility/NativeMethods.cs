/*
 * Declares the kernel32 imports the desktop code calls directly: LoadLibrary, GetProcAddress and
 * FreeLibrary load a native library, find its exports and release it, as NativeDeliveryEndPoint
 * does, and the two profile functions read and write INI files.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.Desktop.Utility
{
    /// <summary>
    /// Win32 calls: loading native libraries and reading and writing INI (profile) files.
    /// </summary>
    internal static class NativeMethods
    {
        private const string KERNEL32 = "kernel32.dll";

        [DllImport(KERNEL32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Export names are ANSI strings, and ExactSpelling stops the runtime from looking for a
        /// suffixed variant that kernel32 lacks.
        /// </summary>
        [DllImport(KERNEL32, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport(KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FreeLibrary(IntPtr module);

        [DllImport(KERNEL32)]
        internal static extern uint GetLastError();

        /// <summary>
        /// Returns the count of characters copied, without the terminator; longer values are cut to
        /// fit size.
        /// </summary>
        [DllImport(KERNEL32, CharSet = CharSet.Auto)]
        internal static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string fileName);

        [DllImport(KERNEL32, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WritePrivateProfileString(string section, string key, string value, string fileName);
    }
}
