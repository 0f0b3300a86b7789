/*
 * Exercises the program's local sampling job and its SQLite repository against the database file
 * in the working directory. Helpers build a repository with its table created, capture console
 * output, and call the program's private minute callback through reflection after resetting its
 * minute guard, so a sample runs without waiting for the timer. Sampling tests put a repository
 * into the program's static field and start a copied busy executable under a unique name. They
 * then take samples a few seconds apart and read back what was stored. Repository tests insert
 * known readings and check averaging, ordering, truncation and the table's lifecycle.
 */
using HighCPUUsageProcessDisplayer.Repositories;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share databaseFile.db3 in the working directory and the program's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HighCPUUsageProcessDisplayer.Tests
{
    public class LocalJobsTests
    {
        /// <summary>
        /// Program is looked up by name in the repository's assembly so that its private static
        /// members can be reached by reflection; a renamed type makes this null and breaks every
        /// sampling test.
        /// </summary>
        private static readonly Type program = typeof(SQLiteRepository).Assembly.GetType("HighCPUUsageProcessDisplayer.Program");

        private static SQLiteRepository NewRepository()
        {
            SQLiteRepository repository = new SQLiteRepository();
            // The table is created before the repository is returned, because inserts fail without
            // it, as the DeleteSQL test shows.
            repository.CreateSQL();
            return repository;
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that an exception from the action does not leave later
                // tests writing into a detached writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs Program.everyMinute as its timer does, after a minute change.
        /// </summary>
        private static string Sample()
        {
            // Since -1 matches no clock minute, the callback treats this call as the first of a
            // new minute, even when two samples fall in the same minute.
            program.GetField("lastRunMinute", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            // The two nulls fill the callback's two parameters, and everything it prints is
            // returned for display checks.
            return Capture(() => program.GetMethod("everyMinute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null }));
        }

        private static long CountBusyTestRows()
        {
            using (SQLiteConnection connection = new SQLiteConnection("data source=databaseFile.db3"))
            {
                connection.Open();
                return (long)new SQLiteCommand("SELECT COUNT(*) FROM CPUTable WHERE ProcessName = 'busytest'", connection).ExecuteScalar();
            }
        }

        private static Process StartBusyProcess()
        {
            // A name of the test's own, so a yes the user runs meanwhile adds nothing to its reading.
            string busy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "busytest");
            // The copy gives the process the name busytest, and exec replaces the shell, so the
            // returned Process and a later Kill refer to the busy program itself.
            File.Copy("/usr/bin/yes", busy);
            return Process.Start("sh", $"-c \"exec {busy} > /dev/null\"");
        }

        [Fact]
        public void Start_CreatesEmptyDatabaseAndPrintsBanner()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // The built executable runs in an empty temporary directory, so it creates its own
            // database file there rather than touching the shared one.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HighCPUUsageProcessDisplayer"))
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
            };
            using (Process started = Process.Start(start))
            {
                try
                {
                    Assert.Equal("Initialized CPU Data Aggregator", started.StandardOutput.ReadLine());
                }
                finally
                {
                    // Killed in finally because the program keeps running after its banner, and a
                    // failed assertion would otherwise leave it alive.
                    started.Kill();
                }
            }
            using (SQLiteConnection connection = new SQLiteConnection($"data source={Path.Combine(directory, "databaseFile.db3")}"))
            {
                connection.Open();
                // COUNT comes back as a boxed long, hence 0L.
                Assert.Equal(0L, new SQLiteCommand("SELECT COUNT(*) FROM CPUTable", connection).ExecuteScalar());
            }
        }

        [Fact]
        public void Sampling_StoresBusyProcessInHundredthsAndDisplaysIt()
        {
            SQLiteRepository repository = NewRepository();
            // Sampling writes through this static field, so the readings land in the repository
            // this test inspects.
            program.GetField("sqliteRepo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, repository);
            using (Process busy = StartBusyProcess())
            {
                try
                {
                    Sample();
                    // The pause gives the busy process a measurable stretch of CPU time between
                    // the two samples.
                    Thread.Sleep(2000);
                    string display = Sample();
                    // One busy core is 100 / cores percent, stored in hundredths.
                    int usage = repository.GetCpuDataSQL().Single(d => d.ProcessName == "busytest").CpuUsage;
                    // With 4 cores the range is 1500 to 2600 hundredths: 60% of one core as the
                    // floor for scheduling noise, and one full core plus one percent as the
                    // ceiling.
                    Assert.InRange(usage, 6000 / Environment.ProcessorCount, 10000 / Environment.ProcessorCount + 100);
                    // 2500 hundredths becomes 25.00m and is shown as "25.00% : busytest".
                    Assert.Contains($"{usage / 100m:00.00}% : busytest", display);
                }
                finally
                {
                    busy.Kill();
                }
            }
        }

        [Fact]
        public void Sampling_LeavesOutAProcessThatHasStopped()
        {
            program.GetField("sqliteRepo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, NewRepository());
            using (Process busy = StartBusyProcess())
            {
                Sample();
                Thread.Sleep(1000);
                Sample();
                busy.Kill();
                busy.WaitForExit();
            }
            // The samples taken while the process ran leave exactly one busytest row, and the
            // sample after it exited must add none.
            Assert.Equal(1, CountBusyTestRows());
            Sample();
            Assert.Equal(1, CountBusyTestRows());
        }

        [Fact]
        public void ReadSQL_PrintsFiveHighestAveragesAndClearsFlag()
        {
            SQLiteRepository repository = NewRepository();
            // "spiky" peaks highest once, but "yes" has the higher average.
            repository.InsertSQL("spiky", 4000);
            repository.InsertSQL("spiky", 0);
            repository.InsertSQL("yes", 2500);
            repository.InsertSQL("yes", 2500);
            // Four fillers at 1% bring the count to six names, so the limit of five is exercised.
            foreach (string name in new[] { "a", "b", "c", "d" })
                repository.InsertSQL(name, 100);
            bool initialize = true;
            string[] lines = Capture(() => repository.ReadSQL(ref initialize)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // spiky averages (4000 + 0) / 2 = 2000, or 20.00%, which is below yes at 25.00%, so
            // ordering is by average and not by peak.
            Assert.Equal(new[] { "CPU Data Aggregator", "25.00% : yes", "20.00% : spiky" }, lines.Take(3));
            // The heading plus five rows makes six lines, so one filler is left out.
            Assert.Equal(6, lines.Length);
            // ReadSQL clears the flag it receives by ref.
            Assert.False(initialize);
        }

        [Fact]
        public void GetCpuDataSQL_TruncatesAveragesAndKeepsNullNameAsEmpty()
        {
            SQLiteRepository repository = NewRepository();
            repository.InsertSQL(null, 1234);
            repository.InsertSQL(null, 1235);
            var data = repository.GetCpuDataSQL();
            // Both null names fall into a single group that comes back as an empty string.
            Assert.Equal("", Assert.Single(data).ProcessName);
            // The average of 1234 and 1235 is 1234.5, which is truncated to 1234 rather than
            // rounded.
            Assert.Equal(1234, data[0].CpuUsage);
        }

        [Fact]
        public void DeleteSQL_DropsTableUntilCreateSQLRunsAgain()
        {
            SQLiteRepository repository = NewRepository();
            repository.InsertSQL("yes", 2500);
            repository.DeleteSQL();
            // DeleteSQL drops the table, so inserts throw until CreateSQL rebuilds it.
            Assert.Throws<SQLiteException>(() => repository.InsertSQL("yes", 2500));
            repository.CreateSQL();
            repository.InsertSQL("yes", 2500);
            Assert.Equal(2500, Assert.Single(repository.GetCpuDataSQL()).CpuUsage);
        }
    }
}
