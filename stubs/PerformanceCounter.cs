// Stand-in for the Windows performance counters (System.Diagnostics.PerformanceCounter), which Linux
// does not have. It holds only what Program calls. NextValue reads the CPU time of the processes that
// bear the instance's name from the OS, since the previous call, as a percentage of one core.
using System.ComponentModel;

namespace System.Diagnostics
{
    public class PerformanceCounter
    {
        private TimeSpan lastCpu;
        private DateTime lastTime;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
            : this(categoryName, counterName, instanceName, true)
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
        {
            InstanceName = instanceName;
        }

        public string InstanceName { get; }

        /// <summary>
        /// 0 on the first call; throws InvalidOperationException when no process of that name is left.
        /// </summary>
        public float NextValue()
        {
            Process[] processes = Process.GetProcessesByName(InstanceName);
            if (processes.Length == 0)
                throw new InvalidOperationException($"No process named {InstanceName} is running.");
            TimeSpan cpu = TimeSpan.Zero;
            foreach (Process p in processes)
            {
                using (p)
                {
                    try
                    {
                        cpu += p.TotalProcessorTime;
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
                    {
                        // Exited since it was listed.
                    }
                }
            }
            DateTime now = DateTime.UtcNow;
            float value = lastTime != default ? (float)Math.Max(0, (cpu - lastCpu).TotalMilliseconds / (now - lastTime).TotalMilliseconds * 100) : 0;
            lastCpu = cpu;
            lastTime = now;
            return value;
        }

        // Holds nothing to release.
        public void Dispose()
        {
        }
    }
}
