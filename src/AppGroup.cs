/*
 * Plain record for one app: its identifying strings, RAM in bytes, its process ids and two flags.
 */
using System.Collections.Generic;

namespace SpeedMeter {
    internal class AppGroup {
        public string Key, Name, Path;
        public long Ram;            // bytes (private working set)
        public List<int> Pids = new List<int>();
        public bool HasWindow, Protected;
    }
}
