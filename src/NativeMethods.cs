/*
 * Declares the Windows Toolhelp32 calls and structs used to list processes and their modules. A
 * caller takes a snapshot with CreateToolhelp32Snapshot, reads the first entry with Process32First
 * or Module32First, then steps through with Process32Next. Finally it releases the snapshot with
 * CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace WelviFen
{
    internal static class NativeMethods
    {
        /// <summary>
        /// 0x2 puts every process in the system into the snapshot. 0x8 puts in the modules of the
        /// process named by th32ProcessID, where 0 means the calling process.
        /// </summary>
        public const uint TH32CS_SNAPPROCESS = 0x00000002;
        public const uint TH32CS_SNAPMODULE = 0x00000008;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PROCESSENTRY32
        {
            /// <summary>
            /// The caller must set this to Marshal.SizeOf of the struct before the First call, or
            /// the call fails.
            /// </summary>
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// This is a fixed 260-character buffer, the Windows MAX_PATH. With CharSet.Auto the
            /// struct and the First and Next calls bind to the wide-character variants.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MODULEENTRY32
        {
            public uint dwSize;
            public uint th32ModuleID;
            public uint th32ProcessID;
            public uint GlblcntUsage;
            public uint ProccntUsage;
            public IntPtr modBaseAddr;
            public uint modBaseSize;
            public IntPtr hModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExePath;
        }

        /// <summary>
        /// On failure this returns INVALID_HANDLE_VALUE (-1), not zero. A valid handle must be
        /// closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Module32First(IntPtr hSnapshot, ref MODULEENTRY32 lpme);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
