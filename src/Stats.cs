namespace SpeedMeter
{
    // One reading of the network, CPU, RAM and GPU.
    class Stats
    {
        public double Up, Down;          // bytes per second
        /// <summary>
        /// UpBytes and DownBytes are raw byte counts, not rates, so they can be added into the
        /// daily totals whatever the gap between readings.
        /// </summary>
        public long UpBytes, DownBytes;  // bytes since the last reading
        public double Cpu;               // 0 - 100
        /// <summary>
        /// Ram is a percentage from 0 to 100; the GB fields hold the same reading in gibibytes.
        /// </summary>
        public double Ram;
        public double RamUsedGB, RamTotalGB;
        public double Gpu = -1;          // -1 means not available
    }
}
