/*
 * Declares the Windows functions for DPI awareness, system CPU times, memory status, PDH
 * performance counters and the user notification state.
 */
using System;
using System.Runtime.InteropServices;

namespace SpeedMeter
{
    // The Windows calls that .NET has no managed form of.
    static class Native
    {
        /// <summary>
        /// PDH and these calls return status codes, and 0 is success.
        /// </summary>
        public const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// Returned when the buffer is too small. The needed size is then written to bufferSize.
        /// </summary>
        public const uint PDH_MORE_DATA = 0x800007D2;

        /// <summary>
        /// Sequential layout matches the native struct. dwLength must hold the struct's size before
        /// GlobalMemoryStatusEx is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        // FILETIMEs, in 100 ns units.
        [DllImport("kernel32.dll")]
        public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        public static extern uint PdhOpenQuery(string dataSource, IntPtr userData, out IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        public static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);

        [DllImport("pdh.dll")]
        public static extern uint PdhCollectQueryData(IntPtr query);

        /// <summary>
        /// Called first with a zero size to learn the needed size, then called again with a buffer
        /// of that size.
        /// </summary>
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        public static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize,
                                                              out uint itemCount, IntPtr items);

        [DllImport("pdh.dll")]
        public static extern uint PdhCloseQuery(IntPtr query);

        // 2, 3 and 4 mean a full-screen program, a Direct3D game or presentation mode.
        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int state);
    }
}
