/*
 * Reads the private working set of every process, keyed by pid, through one PDH query. The
 * constructor opens the query and adds two wildcard counters; if any step fails, `ok` stays false
 * and `Read` always returns null. `Read` collects one sample, and `ReadArray` turns each counter
 * into a map from instance name to value. The two maps are then joined on instance name, so the
 * "ID Process" value becomes the key. Any failure in `Read` returns null instead of throwing, and
 * `Dispose` closes the query.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SpeedMeter {
    // Per-process private working set (bytes), keyed by pid. Uses PDH "Working Set - Private".
    internal class ProcRam : IDisposable {
        private IntPtr query = IntPtr.Zero, cWs = IntPtr.Zero, cId = IntPtr.Zero;
        private readonly bool ok;
        public ProcRam() {
            try { ok = Native.PdhOpenQuery(null, IntPtr.Zero, out query) == Native.ERROR_SUCCESS &&
                       Native.PdhAddEnglishCounter(query, @"\Process(*)\Working Set - Private", IntPtr.Zero, out cWs) == Native.ERROR_SUCCESS &&
                       Native.PdhAddEnglishCounter(query, @"\Process(*)\ID Process", IntPtr.Zero, out cId) == Native.ERROR_SUCCESS;
            } catch { ok = false; }
        }
        public Dictionary<int, long> Read() {
            if (!ok) return null;
            try {
                if (Native.PdhCollectQueryData(query) != Native.ERROR_SUCCESS) return null;
                var ws = ReadArray(cWs); var id = ReadArray(cId);
                if (ws == null || id == null) return null;
                var map = new Dictionary<int, long>();
                // Joins the two arrays on instance name and drops instances whose ID Process is 0.
                // For example, "chrome#2" with ID 4120 and working set 50000000 gives map[4120] =
                // 50000000.
                foreach (var kv in id) { long w; if (kv.Value > 0 && ws.TryGetValue(kv.Key, out w)) map[(int)kv.Value] = w; }
                return map;
            } catch { return null; }
        }
        private static Dictionary<string, long> ReadArray(IntPtr counter) {
            uint size = 0, n;
            // This first call passes a null buffer and a size of 0 to learn the needed size, so
            // PDH_MORE_DATA is the only result that goes on.
            uint rc = Native.PdhGetFormattedCounterArray(counter, 0x400u /* PDH_FMT_LARGE */, ref size, out n, IntPtr.Zero);
            if (rc != Native.PDH_MORE_DATA || size == 0) return null;
            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try {
                if (Native.PdhGetFormattedCounterArray(counter, 0x400u /* PDH_FMT_LARGE */, ref size, out n, buf) != Native.ERROR_SUCCESS) return null;
                var map = new Dictionary<string, long>(); var seen = new Dictionary<string, int>();
                // Offsets used below: the name pointer is at 0, the status at 8 and the value at
                // 16.
                int itemSize = 24;          // name ptr + status + pad + 64-bit value
                for (int i = 0; i < (int)n; i++) {
                    IntPtr p = new IntPtr(buf.ToInt64() + i * itemSize);
                    uint st = (uint)Marshal.ReadInt32(p, 8);
                    string nm = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, 0)) ?? "";
                    // Every process of one program has the same instance name, so the n-th repeat
                    // becomes name#n. Skipped entries are counted too, which keeps both arrays in step.
                    int k; seen.TryGetValue(nm, out k); seen[nm] = k + 1;
                    if (k > 0) nm += "#" + k;
                    // Only PDH_CSTATUS_VALID_DATA (0) and PDH_CSTATUS_NEW_DATA (1) are kept. The
                    // repeat count was already bumped, so suffixes still line up.
                    if (st != 0 && st != 1) continue;
                    map[nm] = Marshal.ReadInt64(p, 16);
                }
                return map;
            } finally { Marshal.FreeHGlobal(buf); }
        }
        /// <summary>
        /// The counters belong to the query and are released with it, so only the query handle is
        /// closed.
        /// </summary>
        public void Dispose() { if (query != IntPtr.Zero) { try { Native.PdhCloseQuery(query); } catch { } query = IntPtr.Zero; } }
    }
}
