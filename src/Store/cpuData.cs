/*
 * Carries one process reading: its name, CPU usage figure and time.
 */
using System;

namespace HighCPUUsageProcessDisplayer.Store
{
   public class cpuData
    {
        public string ProcessName { get; set; }
        public int CpuUsage { get; set; }
        public DateTime time { get; set; }

    }
}
