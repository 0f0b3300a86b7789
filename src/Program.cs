/*
 * Samples per-process CPU load about once a minute and shows the heaviest processes. A timer ticks
 * every six seconds, but a tick does work only when the clock minute has changed. It then adds a
 * counter for each new process name, reads every counter, keeps nonzero readings, saves the top
 * five to SQLite and redraws the console from the stored averages.
 */
using HighCPUUsageProcessDisplayer.Repositories;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace HighCPUUsageProcessDisplayer
{
    class Program
    {
        /// <summary>
        /// Starting at the current minute means the first sample waits for the next minute change.
        /// </summary>
        private static int lastRunMinute = DateTime.Now.Minute;
        private static List<PerformanceCounter> counterList = new List<PerformanceCounter>();
        private static SQLiteRepository sqliteRepo;
        private static System.Timers.Timer myTimer;
        private static PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private static Dictionary<string, float> procDict = new Dictionary<String, float>();
        private static bool Initialize = true;

        static void Main(string[] args)
        {
            sqliteRepo = new SQLiteRepository();
            sqliteRepo.CreateSQL();

            myTimer = new System.Timers.Timer(6000);
            myTimer.Elapsed += everyMinute;
            myTimer.Start();
            Console.WriteLine("Initialized CPU Data Aggregator");
            // Keeps the process running, since the timer callbacks run on background threads.
            while (true)
            {
     

            }
        }
        private static void everyMinute(object src, ElapsedEventArgs e)
        {
            int currentMinute = DateTime.Now.Minute;
            if (currentMinute != lastRunMinute)
            {
                lastRunMinute = currentMinute;
                procDict.Clear();
                Process.GetProcesses().ToList().ForEach(p =>
                {
                    using (p)
                    {
                        // There is one counter per process name, so processes sharing a name share
                        // one counter and one reading.
                        if (counterList.FirstOrDefault(c => c.InstanceName == p.ProcessName) == null)
                            counterList.Add(new PerformanceCounter("Process", "% Processor Time", p.ProcessName, true));

                    }
                });
                // Iterates over a copy because the catch below removes entries from the list.
                counterList.ToList().ForEach(c =>
                {
                    try
                    {

                        // Dividing by core count gives a share of the whole machine, so a reading
                        // of 200 on an eight-core machine becomes 25.
                        float cpu = c.NextValue() / Environment.ProcessorCount;
                        if (cpu == 0) return;
                        if (c.InstanceName.Trim().ToLower() == "idle") return;
                        if (c.InstanceName.Trim().ToLower().Contains("highcpuusageprocessdisplayer")) return;
                        // The dictionary is emptied at each sample, so a process that stops
                        // reporting leaves the ranking.
                        procDict[c.InstanceName] = cpu;
                    }
                    catch (InvalidOperationException)
                    {
                        // The counter's process has gone, and dropping the counter lets a later
                        // tick add a fresh one if the name reappears.
                        counterList.Remove(c);
                        c.Dispose();
                    }
                    catch (Exception)
                    {
                        Environment.Exit(0);
                    }
                });
                procDict.OrderByDescending(d => d.Value).Take(5).ToList().ForEach(d =>
                {
                    // Stored as hundredths of a percent and truncated, so 12.345 becomes 1234.
                    sqliteRepo.InsertSQL(d.Key, (int)(d.Value * 100));
                });
                sqliteRepo.ReadSQL(ref Initialize);
            }
        }
    }
}
