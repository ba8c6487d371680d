/*
 * Measures network throughput, CPU, RAM and GPU load as differences between successive reads,
 * formats the results as short text, manages the per-user startup entry and reads the taskbar
 * theme. HwMonitor keeps state between calls: the last CPU times, per-interface byte totals, the
 * last sample time and an open PDH query. The constructor primes each of these so the first Sample
 * already has a baseline. Every Sample returns a fresh Stats, and Fmt renders its numbers with
 * invariant-culture digits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpeedMeter
{
    // Reads network speed, CPU, RAM and GPU load. Everything comes from
    // built-in Windows counters, so the app needs no extra files and nothing
    // is installed.
    class HwMonitor : IDisposable
    {
        // CPU time counters
        private long lastIdle, lastKernel, lastUser;
        private bool cpuReady;

        // Network
        private readonly Dictionary<string, long[]> lastNet = new Dictionary<string, long[]>();
        /// <summary>
        /// Measures the real gap between Sample calls so speeds stay per-second even when the timer
        /// fires late. A lastTime of -1 marks that no Sample has run yet.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double lastTime = -1;

        // GPU - the same engine counters Task Manager shows
        private IntPtr pdhQuery = IntPtr.Zero;
        private IntPtr pdhCounter = IntPtr.Zero;
        private bool gpuOk;

        // PDH_FMT_DOUBLE | PDH_FMT_NOCAP100
        private const uint FormatDoubleNoCap = 0x8200;

        public HwMonitor()
        {
            try
            {
                // GPU reading is on only if both the query and the English-named counter succeed.
                // If either fails, or a PDH call throws, gpuOk stays false and every Sample
                // reports Gpu as -1.
                if (Native.PdhOpenQuery(null, IntPtr.Zero, out pdhQuery) == Native.ERROR_SUCCESS &&
                    Native.PdhAddEnglishCounter(pdhQuery,
                        "\\GPU Engine(*)\\Utilization Percentage", IntPtr.Zero, out pdhCounter) == Native.ERROR_SUCCESS)
                {
                    gpuOk = true;
                    // GPU engine numbers are averaged over the gap between two reads,
                    // so start one read ahead.
                    Native.PdhCollectQueryData(pdhQuery);
                }
            }
            catch { gpuOk = false; }

            // Prime the readers so the first reading is not zero.
            SampleCpu();
            // A dt of 0 only stores each interface's byte totals: the dt > 0 check in SampleNet
            // leaves this throwaway Stats untouched. lastTime is not set here, so the first Sample
            // uses dt = 1.0.
            SampleNet(0, new Stats());
        }

        // Call once a second.
        public Stats Sample()
        {
            var s = new Stats();
            double now = clock.Elapsed.TotalSeconds;
            // Example: calls at 10.0 s and 11.5 s give dt = 1.5, so 3,000,000 bytes downloaded in
            // between report Down = 2,000,000 bytes/s.
            double dt = (lastTime < 0) ? 1.0 : now - lastTime;
            lastTime = now;
            // The 0.05 s floor stops two calls in quick succession from dividing by a near-zero
            // time and showing a spike.
            if (dt <= 0.05) dt = 0.05;

            SampleNet(dt, s);

            s.Cpu = SampleCpu();

            var mem = new Native.MEMORYSTATUSEX();
            mem.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            if (Native.GlobalMemoryStatusEx(ref mem))
            {
                // 1073741824 is 2^30, so RAM is reported in binary gigabytes. Example: 16 GiB
                // total with 6 GiB available gives 10 used and Ram = 62.5.
                s.RamTotalGB = mem.ullTotalPhys / 1073741824.0;
                s.RamUsedGB = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;
                s.Ram = mem.ullTotalPhys > 0
                    ? (mem.ullTotalPhys - mem.ullAvailPhys) * 100.0 / mem.ullTotalPhys
                    : 0;
            }

            s.Gpu = SampleGpu();
            return s;
        }

        // Real network cards only - skips Wi-Fi-off, VPN tunnels, Hyper-V,
        // loopback and anything that is not connected.
        private static bool CountInterface(NetworkInterface ni)
        {
            if (ni.OperationalStatus != OperationalStatus.Up) return false;
            NetworkInterfaceType t = ni.NetworkInterfaceType;
            if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) return false;
            string name = (ni.Description + " " + ni.Name).ToLowerInvariant();
            string[] skip = { "hyper-v", "vethernet", "vmware", "virtualbox", "loopback",
                              "wsl", "npcap", "kernel debug" };
            foreach (string bad in skip) if (name.Contains(bad)) return false;
            return true;
        }

        /// <summary>
        /// Adds up the byte deltas of every counted interface since the previous call and stores
        /// them in s. lastNet maps each interface Id to its last {received, sent} totals.
        /// </summary>
        private void SampleNet(double dt, Stats s)
        {
            long upNow = 0, dlNow = 0;
            var current = new HashSet<string>();

            NetworkInterface[] ifs;
            // If the interfaces can't be listed, the method returns before touching lastNet or s.
            // Up and Down then stay 0 for that sample, and the old baselines are kept.
            try { ifs = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return; }

            foreach (NetworkInterface ni in ifs)
            {
                try
                {
                    if (!CountInterface(ni)) continue;
                    IPInterfaceStatistics st = ni.GetIPStatistics();
                    long rx = st.BytesReceived;
                    long tx = st.BytesSent;
                    current.Add(ni.Id);

                    long[] prev;
                    // An interface seen for the first time contributes nothing this round, so its
                    // lifetime totals are not counted as one interval of traffic.
                    if (lastNet.TryGetValue(ni.Id, out prev))
                    {
                        long drx = rx - prev[0];
                        long dtx = tx - prev[1];
                        // Negative deltas, as after a counter reset, are dropped rather than
                        // subtracted from the total.
                        if (drx > 0) dlNow += drx;
                        if (dtx > 0) upNow += dtx;
                    }
                    lastNet[ni.Id] = new[] { rx, tx };
                }
                catch { }
            }

            // forget interfaces that went away
            var gone = new List<string>();
            foreach (string id in lastNet.Keys) if (!current.Contains(id)) gone.Add(id);
            foreach (string id in gone) lastNet.Remove(id);

            if (dt > 0)
            {
                s.UpBytes = upNow;
                s.DownBytes = dlNow;
                s.Up = upNow / dt;
                s.Down = dlNow / dt;
            }
        }

        private double SampleCpu()
        {
            long idle, kernel, user;
            // GetSystemTimes gives cumulative idle, kernel and user times. If the call fails, the
            // method returns 0 without moving the baseline.
            if (!Native.GetSystemTimes(out idle, out kernel, out user)) return 0;
            double cpu = 0;
            if (cpuReady)
            {
                long didle = idle - lastIdle;
                long dkrn = kernel - lastKernel;
                long duser = user - lastUser;
                long total = dkrn + duser;          // kernel time already includes idle
                // Example: didle 600, dkrn 800 and duser 200 give total 1000, so cpu = (1000 -
                // 600) * 100 / 1000 = 40.
                if (total > 0) cpu = (total - didle) * 100.0 / total;
            }
            lastIdle = idle; lastKernel = kernel; lastUser = user;
            cpuReady = true;
            if (cpu < 0) cpu = 0;
            if (cpu > 100) cpu = 100;
            return cpu;
        }

        private double SampleGpu()
        {
            if (!gpuOk) return -1;
            try
            {
                if (Native.PdhCollectQueryData(pdhQuery) != Native.ERROR_SUCCESS) return 0;
                uint bufSize = 0, count;
                // The first call passes no buffer, only to learn the needed size. Any result other
                // than PDH_MORE_DATA, or a size of 0, means there is nothing to read and gives 0.
                uint r = Native.PdhGetFormattedCounterArray(pdhCounter, FormatDoubleNoCap,
                                                            ref bufSize, out count, IntPtr.Zero);
                if (r != Native.PDH_MORE_DATA || bufSize == 0) return 0;
                IntPtr buf = Marshal.AllocHGlobal((int)bufSize);
                try
                {
                    r = Native.PdhGetFormattedCounterArray(pdhCounter, FormatDoubleNoCap,
                                                           ref bufSize, out count, buf);
                    if (r != Native.ERROR_SUCCESS) return 0;

                    // Sum all processes per engine; Task Manager shows the
                    // busiest engine, so we report the busiest summed engine.
                    var byEngine = new Dictionary<string, double>();
                    // Each array entry is 24 bytes: a name pointer at offset 0, the status at 8
                    // and the double value at 16, matching the offsets read below.
                    int size = 24;
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr item = new IntPtr(buf.ToInt64() + (long)i * size);
                        uint status = unchecked((uint)Marshal.ReadInt32(item, 8));
                        if (status != 0 && status != 1) continue;   // 1 = new data, 0 = success
                        double val = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16));
                        string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item, 0)) ?? "";
                        // pid_1234_luid_0x.._phys_0_eng_3_engtype_3D
                        int pos = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                        // Cutting the name at luid_ drops the per-process prefix, so every
                        // process's share of the same engine lands on one key. Names without luid_
                        // are used whole.
                        string engine = pos >= 0 ? name.Substring(pos) : name;
                        double existing;
                        byEngine.TryGetValue(engine, out existing);
                        // TryGetValue leaves existing at 0 for a new key. Example: two processes
                        // at 12.5 and 30 on one engine add up to 42.5.
                        byEngine[engine] = existing + val;
                    }
                    double best = 0;
                    foreach (double v in byEngine.Values) if (v > best) best = v;
                    // The no-cap format lets summed engines pass 100, so the busiest one is capped
                    // here. With no entries the result is 0.
                    return best > 100 ? 100 : best;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { return 0; }
        }

        public void Dispose()
        {
            if (pdhQuery != IntPtr.Zero)
            {
                try { Native.PdhCloseQuery(pdhQuery); } catch { }
                pdhQuery = IntPtr.Zero;
            }
        }
    }

    static class Fmt
    {
        private static string Num(double v)
        {
            if (v < 100) return v.ToString("0.0", CultureInfo.InvariantCulture);
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        public static string Speed(double bytesPerSec, bool bits)
        {
            if (bits)
            {
                double kb = bytesPerSec * 8.0 / 1000.0;            // decimal, like ISPs
                if (kb < 1000) return Num(kb) + " Kbps";
                double mb = kb / 1000.0;
                if (mb < 1000) return Num(mb) + " Mbps";
                return Num(mb / 1000.0) + " Gbps";
            }
            double kib = bytesPerSec / 1024.0;                      // binary, like Windows
            if (kib < 1000) return Num(kib) + " KB/s";
            double mib = kib / 1024.0;
            if (mib < 1000) return Num(mib) + " MB/s";
            return Num(mib / 1024.0) + " GB/s";
        }

        public static string Bytes(long b)
        {
            double d = b;
            // Below 1 MiB the size shows as whole KB, so 512,000 bytes is 500 KB. Above that, MB
            // get one decimal and GB two, so 3,221,225,472 bytes prints as 3.00 GB.
            if (d < 1024.0 * 1024.0)
            {
                double kb = d / 1024.0;
                return kb.ToString("0", CultureInfo.InvariantCulture) + " KB";
            }
            d = d / (1024.0 * 1024.0);
            if (d < 1024) return d.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return (d / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        public static string Pct(double p)
        {
            // Math.Round rounds halves to even by default, so 42.5 shows as 42% and 43.5 as 44%.
            return Math.Round(p).ToString("0", CultureInfo.InvariantCulture) + "%";
        }
    }

    // Start-with-Windows, using the per-user Run key (no admin rights needed).
    static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Speed Meter";

        public static bool IsSet()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    string v = k == null ? null : k.GetValue(ValueName) as string;
                    // The stored value only has to contain this exe's path, ignoring case, so the
                    // quoted form Set writes still matches. An entry pointing at another copy of
                    // the exe reads as not set.
                    return v != null && v.IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        public static void Set(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on) k.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                    else if (k.GetValue(ValueName) != null) k.DeleteValue(ValueName, false);
                }
            }
            catch { }
        }
    }

    static class Theme
    {
        public static bool TaskbarIsLight()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = k == null ? null : k.GetValue("SystemUsesLightTheme");
                    // The value comes back as an int. A missing key or value, or any value other
                    // than 1, means dark.
                    return v is int && (int)v == 1;
                }
            }
            catch { return false; }
        }
    }
}
